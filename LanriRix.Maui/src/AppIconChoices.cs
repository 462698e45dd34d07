/*
 * A fixed catalogue of four icon choices. Each has an Id used in file names and a Number used in
 * descriptions. Automatic picks the fallback id from the theme.
 */
namespace LanriRix.Maui;

public sealed record AppIconChoice(string Id, int Number)
{
    /// <summary>
    /// For example, "book_red_blue" gives "app_icon_book_red_blue.png".
    /// </summary>
    public string Preview => "app_icon_" + Id + ".png";
}

public static class AppIconChoices
{
    public const string DefaultId = "book_face_blue";

    public static IReadOnlyList<AppIconChoice> All { get; } =
    [
        new("book_face_blue", 1),
        new("book_face_black", 2),
        new("book_red_blue", 3),
        new("book_red_black", 4)
    ];

    /// <summary>
    /// Returns null for an unknown id or for null.
    /// </summary>
    public static AppIconChoice? Find(string? id) => All.FirstOrDefault(choice => choice.Id == id);
    public static string Automatic(bool dark) => dark ? "book_face_black" : DefaultId;
}
