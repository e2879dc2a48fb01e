/*
 * Keeps translations as key, then language, then text. Load rebuilds the table from the embedded
 * resource, merges each *.csv in the language folder on top with the file name as its language,
 * and then gathers the sorted list of languages present. Both parsers write through Put, which
 * turns a literal \n into a line break and lets a later entry for the same key and language
 * replace the earlier one.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Vorehalla.Data
{
    /// <summary>
    /// Таблица перевода: ключ -> (язык -> текст).
    ///
    /// Источники, в порядке приоритета (позже перекрывает раньше):
    ///   1. texts.csv, встроенный в ресурсы — чтобы мод работал без файлов;
    ///   2. файлы *.csv из папки языка; имя файла — имя языка.
    ///
    /// Формат строки встроенной таблицы: ключ;язык;текст.
    /// </summary>
    internal static class TextTable
    {
        private const string ResourceName = "Vorehalla.texts.csv";

        /// <summary>Запасной язык.</summary>
        public const string Fallback = "English";

        /// <summary>Язык исходного текста в таблице.</summary>
        public const string Source = "Russian";

        /// <summary>
        /// Not readonly because Load swaps in the dictionary returned by Parse.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> _byKey
            = new Dictionary<string, Dictionary<string, string>>();

        private static readonly List<string> _languages = new List<string>();

        /// <summary>Файлы переводов, загруженные из папки языка.</summary>
        private static readonly List<string> _loose = new List<string>();

        public static int Count => _byKey.Count;
        public static IEnumerable<string> Keys => _byKey.Keys;
        public static List<string> Languages => _languages;
        public static List<string> LooseFiles => _loose;

        /// <summary>
        /// Языки, которые Valheim распознаёт.
        /// </summary>
        private static readonly HashSet<string> GameLanguages = new HashSet<string>
        {
            "English", "Swedish", "French", "Italian", "German", "Spanish",
            "Russian", "Romanian", "Bulgarian", "Macedonian", "Finnish", "Danish",
            "Norwegian", "Icelandic", "Turkish", "Lithuanian", "Czech", "Hungarian",
            "Slovak", "Polish", "Dutch", "Portuguese_European", "Portuguese_Brazilian",
            "Chinese", "Chinese_Trad", "Japanese", "Korean", "Hindi", "Thai",
            "Abenaki", "Croatian", "Georgian", "Greek", "Serbian", "Ukrainian",
            "Latvian", "Vietnamese", "Indonesian", "Arabic",
        };

        /// <summary>
        /// Загрузить встроенную таблицу, затем — файлы из папки языка поверх неё.
        /// </summary>
        public static void Load(string langFolder)
        {
            // Reset first, so a second Load keeps no keys, languages or file names from the
            // earlier call.
            _byKey = new Dictionary<string, Dictionary<string, string>>();
            _languages.Clear();
            _loose.Clear();

            using (var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                {
                    // With the resource missing, _byKey stays the empty dictionary and loose files
                    // can still fill it.
                    VorehallaPlugin.Log.LogError(
                        $"Resource '{ResourceName}' is missing from the assembly — the mod will show bare keys.");
                }
                else
                {
                    using (var reader = new StreamReader(stream))
                        _byKey = Parse(reader);
                }
            }

            LoadLoose(langFolder);
            CollectLanguages();

            VorehallaPlugin.Log.LogInfo(
                $"Texts loaded: {_byKey.Count} keys, languages: {string.Join(", ", _languages.ToArray())}.");
        }

        /// <summary>
        /// Файлы в папке языка. Они читаются поверх встроенной таблицы, а не вместо неё.
        /// </summary>
        private static void LoadLoose(string langFolder)
        {
            if (string.IsNullOrEmpty(langFolder)) return;

            string[] files;
            try
            {
                // A missing folder returns quietly; only listing errors are logged.
                if (!Directory.Exists(langFolder)) return;
                files = Directory.GetFiles(langFolder, "*.csv");
            }
            catch (System.Exception e)
            {
                VorehallaPlugin.Log.LogWarning($"Language folder '{langFolder}' could not be listed: {e.Message}");
                return;
            }

            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                string lang = Path.GetFileNameWithoutExtension(file);

                // The check is case-sensitive: "german.csv" warns, yet still loads under "german",
                // which Resolve finds only when asked for that exact name.
                if (!GameLanguages.Contains(lang))
                    VorehallaPlugin.Log.LogWarning(
                        $"Language file '{name}' is named '{lang}', which is not a language Valheim recognises (case matters, e.g. German, not german). Reading it anyway.");

                try
                {
                    // A file that throws partway keeps the rows already merged but is left out of
                    // LooseFiles.
                    using (var reader = new StreamReader(file))
                        ParseLoose(reader, lang, _byKey, name);
                    _loose.Add(name);
                }
                catch (System.Exception e)
                {
                    VorehallaPlugin.Log.LogWarning($"Language file '{file}' could not be read: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Список языков, присутствующих в таблице.
        /// </summary>
        private static void CollectLanguages()
        {
            foreach (var byLang in _byKey.Values)
                foreach (string lang in byLang.Keys)
                    if (!_languages.Contains(lang)) _languages.Add(lang);
            // Sorted by name with the default string comparison, so the order does not depend on
            // file or row order.
            _languages.Sort();
        }

        /// <summary>Чтение таблицы. Пустые строки и # считаются комментарием.</summary>
        public static Dictionary<string, Dictionary<string, string>> Parse(TextReader reader)
        {
            var table = new Dictionary<string, Dictionary<string, string>>();

            string line;
            int skipped = 0;

            while ((line = reader.ReadLine()) != null)
            {
                // BOM в начале файла
                line = line.TrimStart('\uFEFF');
                // Only a '#' in the first column marks a comment; an indented '#' line is parsed
                // as data.
                if (line.Length == 0 || line[0] == '#') continue;

                int first = line.IndexOf(';');
                // A missing separator and an empty key before it both count as skipped.
                if (first <= 0) { skipped++; continue; }

                int second = line.IndexOf(';', first + 1);
                if (second <= first) { skipped++; continue; }

                string key      = line.Substring(0, first).Trim();
                string language = line.Substring(first + 1, second - first - 1).Trim();
                // Text is everything after the second semicolon, untrimmed, so "greet;English;Hi;
                // there" yields "Hi; there".
                string text     = line.Substring(second + 1);

                if (key == "key" && language == "language") continue; // заголовок

                // A key or language that is blank after trimming is dropped without being counted
                // as skipped.
                if (key.Length == 0 || language.Length == 0) continue;

                Put(table, key, language, text);
            }

            if (skipped > 0)
                VorehallaPlugin.Log.LogInfo($"Texts resource: {skipped} unparsable line(s) skipped — should not happen, check tools/export_texts.py.");

            return table;
        }

        /// <summary>
        /// Файл языка из папки: ключ;текст на языке файла.
        /// </summary>
        public static void ParseLoose(TextReader reader, string language,
            Dictionary<string, Dictionary<string, string>> into, string fileName = null)
        {
            string line;
            int skipped = 0;

            while ((line = reader.ReadLine()) != null)
            {
                line = line.TrimStart('\uFEFF');
                if (line.Length == 0 || line[0] == '#') continue;

                int first = line.IndexOf(';');
                if (first <= 0) { skipped++; continue; }

                string key  = line.Substring(0, first).Trim();
                string text = line.Substring(first + 1);

                // Any row whose key is exactly "key" is dropped, not only the first line.
                if (key == "key") continue; // заголовок

                if (key.Length == 0) continue;

                Put(into, key, language, text);
            }

            if (skipped > 0)
                VorehallaPlugin.Log.LogWarning($"Language file '{fileName ?? language}' has {skipped} line(s) without a " +
                    "'key;text' separator — they were skipped.");
        }

        private static void Put(Dictionary<string, Dictionary<string, string>> table,
            string key, string language, string text)
        {
            // Only the two-character sequence backslash-n becomes a line break; other escapes stay
            // as written.
            text = text.Replace("\\n", "\n");

            if (!table.TryGetValue(key, out var byLang))
            {
                byLang = new Dictionary<string, string>();
                table[key] = byLang;
            }
            byLang[language] = text;
        }

        public static bool TryGet(string key, string language, out string text)
        {
            text = null;
            // Empty text counts as missing, so TryGet returns false instead of an empty string.
            return _byKey.TryGetValue(key, out var byLang)
                && byLang.TryGetValue(language, out text)
                && !string.IsNullOrEmpty(text);
        }

        /// <summary>
        /// Текст по ключу: на заданном языке, иначе английский, иначе русский,
        /// иначе сам ключ.
        /// </summary>
        public static string Resolve(string key, string language) => Resolve(_byKey, key, language);

        public static string Resolve(Dictionary<string, Dictionary<string, string>> table,
            string key, string language)
        {
            // A null or empty key gives an empty string, while an unknown key comes back as
            // itself.
            if (string.IsNullOrEmpty(key)) return "";
            if (!table.TryGetValue(key, out var byLang)) return key;
            // Example: for a key holding English "Eat" and a Russian text, asking for German
            // returns "Eat"; with only the Russian text present, that text comes back.
            if (!string.IsNullOrEmpty(language) && byLang.TryGetValue(language, out var named)
                && !string.IsNullOrEmpty(named))
                return named;
            if (byLang.TryGetValue(Fallback, out var english) && !string.IsNullOrEmpty(english))
                return english;
            if (byLang.TryGetValue(Source, out var russian) && !string.IsNullOrEmpty(russian))
                return russian;
            return key;
        }
    }
}
