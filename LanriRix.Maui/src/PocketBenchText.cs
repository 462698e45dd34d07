/*
 * Supplies a fixed prose passage for the warm benchmark repetition, chosen by language so the
 * timed text matches the voice. Italian, French, German, Spanish, Portuguese and Dutch each have
 * their own passage, and every other language gets English.
 */
namespace LanriRix.Maui;

/// <summary>
/// Every passage tells the same four-sentence scene, so warm timings stay comparable across
/// languages.
/// </summary>
internal static class PocketBenchText {
	/// <summary>
	/// Only the part before the first hyphen is matched, so "pt-BR" selects Portuguese and "de-AT"
	/// selects German. Matching is case-sensitive, so "DE", an empty string or an unlisted code
	/// such as "ja" all fall through to English.
	/// </summary>
	internal static string Text(string language) => language.Split('-')[0] switch {
		"it" => "La mattina era tranquilla. Anna aprì la finestra e guardò il giardino, dove le foglie si muovevano lentamente nel vento. Sul tavolo c’erano un libro e una tazza di tè. Prima di uscire, decise di leggere ancora qualche pagina, curiosa di scoprire come sarebbe finita quella storia.",
		"fr" => "La matinée était calme. Anne ouvrit la fenêtre et regarda le jardin, où les feuilles bougeaient doucement dans le vent. Sur la table se trouvaient un livre et une tasse de thé. Avant de sortir, elle décida de lire encore quelques pages pour découvrir la fin de cette histoire.",
		"de" => "Der Morgen war ruhig. Anna öffnete das Fenster und schaute in den Garten, wo sich die Blätter langsam im Wind bewegten. Auf dem Tisch lagen ein Buch und eine Tasse Tee. Bevor sie das Haus verließ, wollte sie noch ein paar Seiten lesen und erfahren, wie die Geschichte endete.",
		"es" => "La mañana era tranquila. Ana abrió la ventana y miró el jardín, donde las hojas se movían lentamente con el viento. Sobre la mesa había un libro y una taza de té. Antes de salir, decidió leer unas páginas más para descubrir cómo terminaría aquella historia que tanto le gustaba.",
		"pt" => "A manhã estava tranquila. Ana abriu a janela e olhou para o jardim, onde as folhas se moviam lentamente com o vento. Sobre a mesa havia um livro e uma chávena de chá. Antes de sair, decidiu ler mais algumas páginas para descobrir como terminaria aquela história que tanto apreciava.",
		"nl" => "De ochtend was rustig. Anna opende het raam en keek naar de tuin, waar de bladeren langzaam bewogen in de wind. Op tafel lagen een boek en een kop thee. Voordat ze naar buiten ging, besloot ze nog een paar bladzijden te lezen, nieuwsgierig naar het einde van het verhaal.",
		_ => "The morning was quiet. Anna opened the window and looked into the garden, where the leaves moved gently in the wind. On the table lay a book beside a cup of tea. Before going out, she decided to read a few more pages, curious to discover how the story would end."
	};
}
