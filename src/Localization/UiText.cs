/*
 * Looks up localized interface strings for the current UI culture and falls back to the key
 * itself.
 */
using System.Globalization;
using System.Resources;

namespace PribeTro.Windows.Localization;

public static class UiText
{
    private static readonly ResourceManager Manager =
        new("PribeTro.Windows.Resources.UiStrings", typeof(UiText).Assembly);

    public static string Get(string key)
    {
        var text = Manager.GetString(key, CultureInfo.CurrentUICulture);
        // A null, empty or whitespace-only result returns the key, so a missing resource shows its
        // key instead of blank text.
        return string.IsNullOrWhiteSpace(text) ? key : text;
    }
}
