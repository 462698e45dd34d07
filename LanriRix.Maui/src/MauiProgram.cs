/*
 * Builds the MAUI app and turns native speech engine status codes into exceptions. The native
 * search and the Pocket speech front end are set up before the builder chain, and then the app,
 * handlers and fonts are registered.
 */
namespace LanriRix.Maui;
public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();
		BookSearchBar.ConfigureNativeSearch();
		// The Pocket text front end (EspeakPocket): its eSpeak data ships as an app package file, unpacked into the cache on first use.
		Espeak.PocketTts.PocketFrontend.Configure(SpeechText.ItalianPronunciationEnabled, (operation, error) => PlaybackLog.WriteException(operation, error),
			() => (Path.Combine(AppContext.BaseDirectory, "libEspeakPocket.so"), Path.Combine(FileSystem.CacheDirectory, "espeak-pocket")),
			() => (FileSystem.OpenAppPackageFileAsync("espeak-pocket-data.zip").GetAwaiter().GetResult(), FileSystem.CacheDirectory));
		// ReaderTextLabel.Configure and ReaderResourceHandler.Configure are passed as
		// handler-configuration callbacks, after the WebView mapping.
		builder
			.UseMauiApp<App>()
			.ConfigureMauiHandlers(handlers => handlers.AddHandler<WebView, WindowsWebViewHandler>())
			.ConfigureMauiHandlers(ReaderTextLabel.Configure)
			.ConfigureMauiHandlers(ReaderResourceHandler.Configure)
			.ConfigureFonts(fonts =>
			{
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
				fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
			});

		return builder.Build();
	}
}

internal static class NativeSpeechStatus
{
	internal static void Check(int status)
	{
		// Statuses 0 and 1 count as success. Any other value throws with an Italian message: -3
		// gives the invalid-request text, and an unlisted code such as 7 falls to the generic
		// message that includes the number.
		if (status is 0 or 1)
			return;
		string message = status switch
		{
			-2 => "Memoria insufficiente nel motore vocale (native -2).",
			-3 => "Richiesta al motore vocale non valida (native -3).",
			-4 => "Il motore vocale non ha prodotto un risultato (native -4).",
			_ => $"Errore del motore vocale nativo ({status}).",
		};
		throw new InvalidOperationException(message);
	}
}
