using Vorehalla.Data;
using UnityEngine;

namespace Vorehalla.Core;

/// <summary>Localised UI strings. Keys are looked up in the mod's text table
/// for the game's selected language.</summary>
internal static class L
{
    /// <summary>The selected language, falling back to English before the game has
    /// read its preference file.</summary>
    public static string Language { get; private set; } = "English";

    /// <summary>Re-read the game's own language preference.</summary>
    public static void Refresh()
    {
        // The game stores its choice under "language". A missing or empty value falls back to
        // English.
        var now = PlatformPrefs.GetString("language", "English");
        Language = string.IsNullOrEmpty(now) ? "English" : now;
    }

    public static string Get(string key) => TextTable.Resolve(key, Language);
    public static string Get(string key, params (string key, string value)[] args)
        => Fill(TextTable.Resolve(key, Language), args);
    /// <summary>The gendered variant of a key: the key with <c>_f</c> or
    /// <c>_m</c> appended.</summary>
    public static string Gendered(string key, bool feminine)
        => Get(key + (feminine ? "_f" : "_m"));
    /// <inheritdoc cref="Gendered(string, bool)"/>
    public static string Gendered(string key, bool feminine, params (string key, string value)[] args)
        => Get(key + (feminine ? "_f" : "_m"), args);

    /// <summary>The <c>$</c>-prefixed form of a key, which the game localises itself.</summary>
    public static string Token(string key) => "$" + key;

    /// <summary>Replace each <c>{key}</c> placeholder in <paramref name="text"/>
    /// with its value. A null value is replaced with an empty string.</summary>
    public static string Fill(string text, params (string key, string value)[] args)
    {
        // With no text or no arguments, the text is returned unchanged.
        if (string.IsNullOrEmpty(text) || args == null) return text;
        // Placeholders are replaced in argument order, so a value that contains a later {key} is
        // filled as well. Placeholders with no argument are left as they are.
        foreach (var (key, value) in args) text = text.Replace("{" + key + "}", value ?? "");
        return text;
    }
}
