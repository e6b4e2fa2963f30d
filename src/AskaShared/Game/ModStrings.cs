using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using BepInEx.Logging;
using SandSailorStudio.Localization;

namespace AskaShared.Game
{
    /// <summary>
    /// Turns a message key into text, in the player's language.
    ///
    /// A mod embeds one <c>Strings.json</c> (see its shape below) and calls
    /// <see cref="Init"/> once from <c>Load()</c>; every string afterwards is
    /// <c>ModStrings.Get("key")</c>.
    ///
    /// <code>
    /// {
    ///   "welcome.message": { "english": "Use the game's message colors here", "russian": "..." }
    /// }
    /// </code>
    ///
    /// <para>
    /// On a miss it falls back to English, and on a <i>hole in English</i> to the key itself, logging
    /// the gap once so it is fixed rather than shown. A table that cannot be read makes every string
    /// show its key instead of throwing.
    /// </para>
    /// </summary>
    public static class ModStrings
    {
        /// <summary><see cref="Language.English"/>'s file entry.</summary>
        private const string FallbackLanguage = "english";

        private static ManualLogSource _log;
        private static string _prefix;
        private static Dictionary<string, Dictionary<string, string>> _table;
        private static bool _loadFailed;
        /// <summary>
        /// Ids already warned about, so each gap is logged once per session. A key alone marks a
        /// missing english entry, and "key/language" marks a missing translation.
        /// </summary>
        private static readonly HashSet<string> _warned = new HashSet<string>();

        /// <summary>Name the logger and give its messages a prefix. Call it before anything else,
        /// or <see cref="Get(string)"/> throws.</summary>
        public static void Init(ManualLogSource log, string logPrefix)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _prefix = logPrefix ?? throw new ArgumentNullException(nameof(logPrefix));
        }

        /// <summary>The current language's text, falling back to English and then to the key.</summary>
        public static string Get(string key) => Lookup(key);

        /// <summary>
        /// The text with <c>{0}</c>… filled in by <c>string.Format</c>. A bad placeholder logs a warning
        /// and returns the text unformatted.
        /// </summary>
        public static string Get(string key, params object[] args)
        {
            string pattern = Lookup(key);
            // With no arguments the text is returned untouched, so literal braces in it stay as
            // written.
            if (args == null || args.Length == 0) return pattern;

            try
            {
                return string.Format(pattern, args);
            }
            catch (FormatException ex)
            {
                _log.LogWarning($"{_prefix} '{key}' has a bad placeholder: {ex.Message}");
                return pattern;
            }
        }

        private static string Lookup(string key)
        {
            // Init sets _log, so a null _log means Init has not run yet.
            if (_log == null) throw new InvalidOperationException("ModStrings.Get was called before ModStrings.Init.");

            Dictionary<string, Dictionary<string, string>> table = Table();
            // The table is null only after a failed load, and then every string is its own key.
            if (table == null) return key;

            // English is required. A key with a translation but no english text still shows the
            // key.
            if (!table.TryGetValue(key, out Dictionary<string, string> translations)
                || !translations.TryGetValue(FallbackLanguage, out string english)
                || string.IsNullOrEmpty(english))
            {
                WarnOnce(key, $"'{key}' has no english text; showing the key");
                return key;
            }

            // The file is looked up only after english is known to exist, so a missing translation
            // can always fall back to it.
            string language = CurrentLanguage();
            if (translations.TryGetValue(language, out string translated) && !string.IsNullOrEmpty(translated))
                return translated;

            // The warning id includes the language, so each missing language for a key is reported
            // separately.
            WarnOnce(key + "/" + language, $"'{key}' has no {language} text; showing english");
            return english;
        }

        private static string CurrentLanguage()
        {
            LocalizationManager manager = LocalizationManager.Instance;
            // Before the localization manager exists, every lookup uses english.
            return manager == null ? FallbackLanguage : Name(manager.SystemLanguage);
        }

        /// <summary>
        /// Only English is renamed. Every other language is looked up by its enum member name
        /// exactly as ToString spells it, so file entries must use that spelling.
        /// </summary>
        private static string Name(Language language) =>
            language == Language.English ? FallbackLanguage : language.ToString();

        private static void WarnOnce(string id, string message)
        {
            if (_warned.Add(id)) _log.LogWarning($"{_prefix} {message}");
        }

        private static Dictionary<string, Dictionary<string, string>> Table()
        {
            // The table loads lazily on first lookup. After a failure it is never retried, and
            // null is returned from then on.
            if (_table != null || _loadFailed) return _table;

            Assembly assembly = Assembly.GetExecutingAssembly();
            // The resource name is the assembly name plus ".Strings.json". For an assembly named
            // MyMod that is "MyMod.Strings.json".
            string resource = assembly.GetName().Name + ".Strings.json";
            try
            {
                using Stream stream = assembly.GetManifestResourceStream(resource)
                    ?? throw new InvalidOperationException($"the embedded resource '{resource}' is missing");
                using var reader = new StreamReader(stream);
                _table = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(reader.ReadToEnd());
            }
            catch (Exception ex)
            {
                _loadFailed = true;
                _log.LogError($"{_prefix} the string table could not be read, every string shows its key: {ex}");
            }
            return _table;
        }
    }
}
