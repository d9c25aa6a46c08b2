/*
 * Reads each embedded resource under the Languages prefix into a key-to-text map, then answers
 * lookups in the game's selected language. Lines split at the first '=', and lines with none, or
 * starting with it, are skipped. Russian selects the ru map and every other language en. When
 * neither the chosen map nor en has the key, the key itself is returned.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TalmeVik.Recycle;

/// <summary>Texts from the embedded <c>Languages/{code}.txt</c> files, picked by the player's
/// language. A missing key falls back to the English file.</summary>
internal static class Texts
{
    private const string Prefix = "TalmeVik.Recycle.Languages.";
    private static Dictionary<string, string>? _now;
    private static string _lang = "";

    public static void Load()
    {
        var asm = typeof(Texts).Assembly;
        foreach (var name in asm.GetManifestResourceNames())
        {
            if (!name.StartsWith(Prefix) || !name.EndsWith(".txt")) continue;
            var map = new Dictionary<string, string>(64);
            using (var stream = asm.GetManifestResourceStream(name)!)
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            for (string? line; (line = reader.ReadLine()) != null;)
            {
                var cut = line.IndexOf('=');
                if (cut > 0) map[line.Substring(0, cut).Trim()] = line.Substring(cut + 1).Trim();
            }
            // Example: the resource TalmeVik.Recycle.Languages.ru.txt loses the prefix and the
            // four characters of .txt, leaving the key ru.
            Langs[name.Substring(Prefix.Length, name.Length - Prefix.Length - 4)] = map;
        }
    }

    public static string T(string key)
    {
        var lang = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";
        // The map is looked up again only when the selected language changes.
        if (lang != _lang)
        {
            _lang = lang;
            _now = Langs.TryGetValue(lang == "Russian" ? "ru" : "en", out var m) ? m : null;
        }
        return (_now != null && _now.TryGetValue(key, out var s) && s.Length > 0) ? s
            : Langs.TryGetValue("en", out var en) && en.TryGetValue(key, out var e) ? e : key;
    }

    private static readonly Dictionary<string, Dictionary<string, string>> Langs = new(4);
}
