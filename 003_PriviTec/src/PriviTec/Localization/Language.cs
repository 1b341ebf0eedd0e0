/*
 * A process-wide singleton holds a text table per language, loaded from the "ID=Text" resources
 * embedded in the assembly. The single instance loads those tables when it is created.
 * InitLanguage builds the tables off to the side and then swaps them in under a lock. SetLanguage
 * picks the current language from a culture's two-letter name. GetText looks up the current
 * language, then English, and finally returns the id itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using NLog;
using PriviTec.Log;

namespace PriviTec.Localization
{
    /// <summary>
    /// The texts of the plug-in (IDS_* ids) in the language of Security Center. Each language is an embedded
    /// "Language.&lt;two-letter ISO name&gt;.txt" of "ID=Text" lines; English is used when a language has none.
    /// </summary>
    public class Language
    {
        #region Private Fields

        private const string DefaultLanguage = "en";

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created during static initialization, so the tables are loaded before the first
        /// GetInstance returns.
        /// </summary>
        private static readonly Language m_instance = new Language();

        private readonly Dictionary<string, Dictionary<string, string>> m_texts = new Dictionary<string, Dictionary<string, string>>();

        private string m_language = DefaultLanguage;

        #endregion

        private Language()
        {
            InitLanguage();
        }

        #region Public Methods

        public static Language GetInstance()
        {
            return m_instance;
        }

        /// <summary>
        /// Loads the text tables embedded in this assembly.
        /// </summary>
        public void InitLanguage()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var texts = new Dictionary<string, Dictionary<string, string>>();
            foreach (var resourceName in assembly.GetManifestResourceNames())
            {
                var parts = resourceName.Split('.');
                // Only .txt resources under this type's full name are read. Example:
                // "PriviTec.Localization.Language.de.txt" splits so that the second-to-last part,
                // "de", becomes the language key.
                if (!resourceName.StartsWith(typeof(Language).FullName + ".") || parts.Length < 2 || parts[parts.Length - 1] != "txt")
                {
                    continue;
                }

                var table = new Dictionary<string, string>();
                using (var reader = new StreamReader(assembly.GetManifestResourceStream(resourceName)))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        int separator = line.IndexOf('=');
                        // Lines with no '=' or with '=' first, which would give an empty id, are
                        // skipped. Text after the first '=' may itself contain '=', and a repeated
                        // id keeps its last text.
                        if (separator > 0)
                        {
                            table[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                        }
                    }
                }
                texts[parts[parts.Length - 2]] = table;
            }

            // Swapping the finished tables in under the lock keeps GetText from seeing a
            // half-loaded set.
            lock (m_texts)
            {
                m_texts.Clear();
                foreach (var pair in texts)
                {
                    m_texts[pair.Key] = pair.Value;
                }
            }
            m_logger.WriteDebug($"Languages loaded : {string.Join(",", texts.Keys)}");
        }

        public void SetLanguage(CultureInfo culture)
        {
            // A null culture selects English.
            m_language = culture?.TwoLetterISOLanguageName ?? DefaultLanguage;
        }

        /// <summary>
        /// The text of an id in the current language, else in English, else the id itself.
        /// </summary>
        public string GetText(string id)
        {
            lock (m_texts)
            {
                // The id must not be null, since Dictionary.TryGetValue throws
                // ArgumentNullException for a null key.
                if ((m_texts.TryGetValue(m_language, out var table) && table.TryGetValue(id, out var text))
                    || (m_texts.TryGetValue(DefaultLanguage, out table) && table.TryGetValue(id, out text)))
                {
                    return text;
                }
            }
            return id;
        }

        #endregion
    }
}
