// Stand-in for Valheim's localisation: the game's text tables (comma-separated TextAssets with a
// header row naming the languages) and the selected language. Localize replaces each $token with
// its text in that language; a token without one comes back in brackets, as [token].
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

public class LocalizationSettings : ScriptableObject
{
    public List<TextAsset> Localizations = new List<TextAsset>();
}

public class Localization
{
    private static Localization s_instance;
    private static LocalizationSettings m_localizationSettings;

    private string m_language = "English";
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => s_instance;

    /// Sets the game's tables and reads them in the language.
    internal static void Setup(LocalizationSettings settings, string language)
    {
        m_localizationSettings = settings;
        s_instance = new Localization();
        s_instance.SetLanguage(language);
    }

    public string GetSelectedLanguage() => m_language;

    /// A token as the game shows it now (the token itself before the tables are loaded).
    internal static string Show(string text) => s_instance != null ? s_instance.Localize(text) : text;

    internal void SetLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        foreach (var table in m_localizationSettings?.Localizations ?? new List<TextAsset>())
        {
            var rows = table.text.Split('\n').Select(r => r.TrimEnd('\r').Split(',')).ToList();
            if (rows.Count == 0) continue;
            int column = System.Array.IndexOf(rows[0], language);
            if (column < 1) continue;
            foreach (var row in rows.Skip(1))
                if (row.Length > column && row[column].Length > 0) m_translations[row[0].Trim()] = row[column];
        }
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var result = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '$')
            {
                result.Append(text[i]);
                continue;
            }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string token = text.Substring(i + 1, end - i - 1);
            result.Append(m_translations.TryGetValue(token, out var shown) ? shown : "[" + token + "]");
            i = end - 1;
        }
        return result.ToString();
    }
}
