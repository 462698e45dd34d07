// Stand-in for the MAUI Windows platform: the Essentials implementations (preferences, file
// system, device and app info, file picker, launcher, screen reader, main thread), installed
// through MAUI's internal SetDefault / SetCurrent / SetCustomImplementation hooks.
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.Json;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace Leggio.Host;

static class Essentials
{
    public static void Install(string data, UiThread ui)
    {
        Hook(typeof(Preferences), "SetDefault", new JsonPreferences(Path.Combine(data, "preferences.json")));
        Hook(typeof(FileSystem), "SetCurrent", new HostFileSystem(data));
        Hook(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
        Hook(typeof(AppInfo), "SetCurrent", new HostAppInfo());
        Hook(typeof(FilePicker), "SetDefault", new HostFilePicker());
        Hook(typeof(Launcher), "SetDefault", new HostLauncher());
        Hook(typeof(SemanticScreenReader), "SetDefault", new HostScreenReader());
        Hook(typeof(MainThread), "SetCustomImplementation",
            (Func<bool>)(() => !ui.IsDispatchRequired), (Action<Action>)(action => ui.Dispatch(action)));
        DispatcherProvider.SetCurrent(ui);
    }

    static void Hook(Type type, string name, params object[] values) =>
        (type.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            ?? throw new MissingMethodException(type.FullName, name)).Invoke(null, values);
}

/// <summary>Preferences kept in one JSON file: shared name, then key, then the value as text.</summary>
sealed class JsonPreferences(string path) : IPreferences
{
    readonly Dictionary<string, Dictionary<string, string>> store = Load(path);

    static Dictionary<string, Dictionary<string, string>> Load(string path) =>
        File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path)) ?? new()
            : new();

    Dictionary<string, string> Shared(string? sharedName)
    {
        var name = sharedName ?? "";
        if (!store.TryGetValue(name, out var values)) store[name] = values = new();
        return values;
    }

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (store) return Shared(sharedName).ContainsKey(key);
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (store) if (Shared(sharedName).Remove(key)) Save();
    }

    public void Clear(string? sharedName = null)
    {
        lock (store) { Shared(sharedName).Clear(); Save(); }
    }

    /// <summary>
    /// Any value is kept as text here, where MAUI's preferences throw NotSupportedException for a
    /// type outside their supported list.
    /// </summary>
    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (store)
        {
            if (value is null) Shared(sharedName).Remove(key);
            else Shared(sharedName)[key] = value switch
            {
                DateTime time => time.ToBinary().ToString(CultureInfo.InvariantCulture),
                DateTimeOffset time => time.ToString("O", CultureInfo.InvariantCulture),
                double number => number.ToString("R", CultureInfo.InvariantCulture),
                float number => number.ToString("R", CultureInfo.InvariantCulture),
                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString() ?? ""
            };
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        string? text;
        lock (store) if (!Shared(sharedName).TryGetValue(key, out text)) return defaultValue;
        try
        {
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            object value = type == typeof(DateTime) ? DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture))
                : type == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            return (T)value;
        }
        catch (Exception error) when (error is FormatException or InvalidCastException or OverflowException)
        {
            return defaultValue;
        }
    }

    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(store, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, path, overwrite: true);
    }
}

/// <summary>App data and cache under the host's data folder; package files from the app's Resources/Raw.</summary>
sealed class HostFileSystem(string data) : IFileSystem
{
    public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(data, "AppData")).FullName;
    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(data, "Cache")).FullName;

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Find(filename) ?? throw new FileNotFoundException("App package file not found.", filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(Find(filename) is not null);

    /// <summary>The build copies Resources/Raw next to the app; the source folder is the fallback.</summary>
    static readonly string[] Roots = PackageRoots().ToArray();

    static IEnumerable<string> PackageRoots()
    {
        var output = AppContext.BaseDirectory;
        yield return Path.Combine(output, "Resources", "Raw");
        for (var folder = new DirectoryInfo(output); folder is not null; folder = folder.Parent)
        {
            var source = Path.Combine(folder.FullName, "LanriRix.Maui", "Resources", "Raw");
            if (Directory.Exists(source)) { yield return source; break; }
        }
    }

    static string? Find(string filename)
    {
        var relative = filename.Replace('\\', '/').TrimStart('/');
        foreach (var root in Roots)
        {
            var full = Path.GetFullPath(Path.Combine(root, relative));
            if (full.StartsWith(Path.GetFullPath(root), StringComparison.Ordinal) && File.Exists(full)) return full;
        }
        return null;
    }
}

sealed class HostDeviceInfo : IDeviceInfo
{
    /// <summary>
    /// Model and manufacturer are fixed strings here, where MAUI reads them from the device.
    /// </summary>
    public string Model => "Headless desktop";
    public string Manufacturer => "Leggio host";
    public string Name => Environment.MachineName;
    public string VersionString => Version.ToString();
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform => DevicePlatform.WinUI;
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;
}

sealed class HostAppInfo : IAppInfo
{
    static readonly Assembly App = typeof(LanriRix.Maui.App).Assembly;

    public string PackageName => App.GetName().Name!;
    public string Name => "Leggio Voice Reader";
    public string VersionString =>
        App.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? Version.ToString(3);
    public Version Version => App.GetName().Version ?? new Version(1, 0);
    public string BuildString => Version.Build.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The theme is fixed at Light here, where MAUI reads the system's current theme.
    /// </summary>
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    /// <summary>
    /// This only prints a line, where MAUI opens the system settings page for the app.
    /// </summary>
    public void ShowSettingsUI() => Output.Line("[settings] system settings for the app");
}

/// <summary>Hands over the file the host's input names (see Dialogs.PickFileAsync).</summary>
sealed class HostFilePicker : IFilePicker
{
    public async Task<FileResult?> PickAsync(PickOptions? options = null)
    {
        var types = options?.FileTypes?.Value is { } value ? string.Join(" ", value) : "";
        var path = await Dialogs.PickFileAsync(options?.PickerTitle, types);
        return path is null ? null : PickedFile.Create(path);
    }

    /// <summary>
    /// At most one file comes back here, since the picker takes a single path, where MAUI lets the
    /// person choose several.
    /// </summary>
    public async Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) =>
        await PickAsync(options) is { } file ? [file] : [];
}

/// <summary>
/// A FileResult whose OpenReadAsync reads the file, as the Windows platform's does; the reference
/// build of Essentials has no public way to give one, so the override is emitted.
/// </summary>
public static class PickedFile
{
    static readonly Lazy<Type> Type = new(Emit);

    internal static FileResult Create(string path) => (FileResult)Activator.CreateInstance(Type.Value, path)!;

    public static Task<Stream> Open(string path) => Task.FromResult<Stream>(File.OpenRead(path));

    static Type Emit()
    {
        var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Leggio.Host.PickedFiles"), AssemblyBuilderAccess.Run);
        assembly.SetCustomAttribute(new CustomAttributeBuilder(
            typeof(System.Runtime.CompilerServices.IgnoresAccessChecksToAttribute).GetConstructor([typeof(string)])!,
            [typeof(FileBase).Assembly.GetName().Name!]));
        var type = assembly.DefineDynamicModule("PickedFiles").DefineType("PickedFile",
            TypeAttributes.Public | TypeAttributes.Sealed, typeof(FileResult));
        var constructor = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, [typeof(string)]);
        var il = constructor.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Ldstr, "application/octet-stream");
        il.Emit(OpCodes.Call, typeof(FileResult).GetConstructor([typeof(string), typeof(string)])!);
        il.Emit(OpCodes.Ret);
        var baseOpen = typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var open = type.DefineMethod(baseOpen.Name, MethodAttributes.Assembly | MethodAttributes.Virtual | MethodAttributes.HideBySig,
            typeof(Task<Stream>), System.Type.EmptyTypes);
        il = open.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, typeof(FileBase).GetProperty(nameof(FileBase.FullPath))!.GetMethod!);
        il.Emit(OpCodes.Call, typeof(PickedFile).GetMethod(nameof(Open))!);
        il.Emit(OpCodes.Ret);
        type.DefineMethodOverride(open, baseOpen);
        return type.CreateType();
    }
}

sealed class HostLauncher : ILauncher
{
    /// <summary>
    /// In this stub, CanOpenAsync reports true for any URI, and each open call only prints what it
    /// was given and reports true. MAUI's Windows launcher instead hands the URI or file to the
    /// system and reports whether it was opened.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) => Opened(uri.ToString());
    public Task<bool> OpenAsync(OpenFileRequest request) => Opened(request.File?.FullPath ?? "");
    public Task<bool> TryOpenAsync(Uri uri) => Opened(uri.ToString());

    static Task<bool> Opened(string address)
    {
        Output.Line("[launcher] " + address);
        return Task.FromResult(true);
    }
}

sealed class HostScreenReader : ISemanticScreenReader
{
    /// <summary>
    /// The text is only printed here, where MAUI's screen reader passes it to the platform's
    /// accessibility announcements.
    /// </summary>
    public void Announce(string text) => Output.Line("[announce] " + Output.OneLine(text));
}
