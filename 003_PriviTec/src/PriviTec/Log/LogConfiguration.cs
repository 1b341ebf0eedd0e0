/*
 * Sets up NLog for one application type, from a per-application XML config file kept in a fixed
 * subfolder of CommonApplicationData. On the first run no file exists, so the config embedded in
 * the assembly gets the application name written into its appName variable. That config is applied
 * from memory and then saved as an indented file. On later runs the saved file is patched in
 * place, adding missing archive and root settings and replacing a date-based log file name, and is
 * then loaded from disk. LoggerConfigUpdater does the XML edits: each helper loads the file,
 * changes it, saves it and swallows its own exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using NLog.Config;
using NLog;
using System.Xml.Linq;
using System.Xml.XPath;

namespace PriviTec.Log
{
    public static class LogConfiguration
    {
        /// <summary>
        /// Set by Load only after a configuration is applied; CreateConfigFile logs through it, so
        /// that method depends on Load having set it first.
        /// </summary>
        private static Logger m_logger = null;

        /// <summary>
        /// The applicationType string names the config file and becomes the appName value; for
        /// "Viewer" the file is Viewer.logger.config in the shared folder.
        /// </summary>
        public static void Load(string applicationType)
        {
            string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elmebex Vision Plug-in");
            var filepath = Path.Combine(logDir, $"{applicationType}.logger.config");

            if (!File.Exists(filepath))
            {
                // First run: the embedded config is edited in memory; the stream stays open until
                // the file has been written from it.
                using (var loggerConfig = UpdateLoggerConfig(applicationType))
                {
                    // Null means the assembly does not have exactly one embedded config, so Load
                    // returns and NLog is left unconfigured.
                    if (loggerConfig == null)
                        return;

                    using (var reader = XmlReader.Create(loggerConfig))
                    {
                        // Logging is configured from memory before the file is written, so it
                        // works even if the write fails.
                        LogManager.Configuration = new XmlLoggingConfiguration(reader, null);
                        m_logger = LogManager.GetCurrentClassLogger();
                        m_logger.WriteInfo("Logger created");
                    }

                    // The reader has consumed the stream by now, and CreateConfigFile rewinds it;
                    // once the file exists, later calls take the other branch.
                    CreateConfigFile(filepath, loggerConfig);
                }
            }
            else
            {
                // Patching comes before loading so that any attributes added here take effect in
                // this run.
                UpdateLoggerConfigValues(filepath);

                LogManager.Configuration = new XmlLoggingConfiguration(filepath);
                m_logger = LogManager.GetCurrentClassLogger();
                m_logger.WriteInfo("Logger created");
            }
        }

        /// <summary>
        /// Returns a rewound in-memory copy of the embedded config with appName set, or null when
        /// no single resource name ends with "logger.config" (case-insensitive).
        /// </summary>
        private static MemoryStream UpdateLoggerConfig(string applicationType)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            if (assembly == null)
                return null;

            var configs = assembly.GetManifestResourceNames().Where(x => x.EndsWith("logger.config", StringComparison.OrdinalIgnoreCase)).ToList();
            // Zero matches or several ambiguous matches both give null.
            if (configs.Count != 1)
                return null;

            var loggerConfig = new MemoryStream();

            using (var inStream = assembly.GetManifestResourceStream(configs.Single()))
            {
                LoggerConfigUpdater.Update(inStream, loggerConfig, applicationType.ToString());
            }

            // The updater leaves the position at the end of the written XML, and the caller reads
            // from the start.
            loggerConfig.Position = 0;
            return loggerConfig;
        }

        private static void UpdateLoggerConfigValues(string configPath)
        {
            // Each call loads and saves the file on its own and adds the attribute only where it
            // is missing, so values already in the file are kept.
            LoggerConfigUpdater.CreateTargetAttribute(configPath, "archiveFileName", @"${specialfolder:folder=CommonApplicationData:cached=true}/Elmebex Vision Plug-in/Archive/${appName}.{#}.zip");
            LoggerConfigUpdater.CreateTargetAttribute(configPath, "archiveNumbering", "DateAndSequence");
            LoggerConfigUpdater.CreateTargetAttribute(configPath, "archiveDateFormat", "yyyy-MM-dd");
            // 104857600 bytes is 100 × 1024 × 1024, so a file is archived once it passes 100 MiB.
            LoggerConfigUpdater.CreateTargetAttribute(configPath, "archiveAboveSize", "104857600");
            LoggerConfigUpdater.CreateTargetAttribute(configPath, "archiveEvery", "Day");
            LoggerConfigUpdater.CreateTargetAttribute(configPath, "enableArchiveFileCompression", "true");
            LoggerConfigUpdater.CreateTargetAttribute(configPath, "maxArchiveDays", "90");
            // These go on the root nlog element, again only when absent.
            LoggerConfigUpdater.CreateNlogAttribute(configPath, "autoReload", "true");
            LoggerConfigUpdater.CreateNlogAttribute(configPath, "throwConfigExceptions", "false");

            // Only the first file target's fileName is read.
            if (LoggerConfigUpdater.TryGetAttributeValue(configPath, "fileName", out string attrValue))
            {
                // A name containing ${shortdate} (any case) is replaced by a fixed name without a
                // date; a name without it is left alone.
                if (attrValue.IndexOf(@"${shortdate}", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    LoggerConfigUpdater.UpdateTargetAttribute(configPath, "fileName", @"${specialfolder:folder=CommonApplicationData:cached=true}/Elmebex Vision Plug-in/${appName}.log");
                }
            }
        }

        /// <summary>
        /// Rewrites the config with indentation and one attribute per line; any failure is logged
        /// and does not reach Load.
        /// </summary>
        private static void CreateConfigFile(string filepath, MemoryStream loggerConfig)
        {
            try
            {
                // Rewinding is required because the earlier XmlReader read the stream to its end.
                loggerConfig.Position = 0;

                using (var writer = new FileStream(filepath, FileMode.Create, FileAccess.Write))
                {
                    var xmlSettings = new XmlWriterSettings();
                    xmlSettings.Indent = true;
                    xmlSettings.NewLineOnAttributes = true;

                    using (var xmlWriter = XmlWriter.Create(writer, xmlSettings))
                    {
                        var root = XElement.Load(loggerConfig);
                        root.Save(xmlWriter);
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.WriteInfo($"Exception : {ex}");
            }
        }
    }

    /// <summary>
    /// Edits NLog config XML through XPath. Every query addresses elements with the "default"
    /// prefix, so it matches only when the root declares a default namespace.
    /// </summary>
    internal static class LoggerConfigUpdater
    {
        /// <summary>
        /// Copies the config from inStream to outStream, with the value of the first variable named
        /// appName (any case) set to applicationName.
        /// </summary>
        public static void Update(Stream inStream, Stream outStream, string applicationName)
        {
            var doc = new XmlDocument();
            doc.Load(inStream);

            var nav = doc.CreateNavigator();
            // Moves to the root element, whose in-scope namespaces are registered next.
            nav.MoveToFollowing(XPathNodeType.Element);

            var namespaces = nav.GetNamespacesInScope(XmlNamespaceScope.All);
            var manager = new XmlNamespaceManager(nav.NameTable);

            foreach (var ns in namespaces)
            {
                // XPath cannot match an unprefixed default namespace, so the empty prefix is
                // registered as "default".
                manager.AddNamespace(ns.Key == "" ? "default" : ns.Key, ns.Value);
            }

            var iter = nav.Select("/default:nlog/default:variable", manager);

            while (iter.MoveNext())
            {
                if (string.Compare(iter.Current.GetAttribute("name", ""), "appName", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // A matching variable without a value attribute is skipped, and the search
                    // goes on to the next one.
                    if (iter.Current.MoveToAttribute("value", ""))
                    {
                        iter.Current.SetValue(applicationName);
                        break;
                    }
                }
            }

            // XmlWriter.Create leaves the target stream open by default, so the caller can rewind
            // and reuse it.
            using (var writer = XmlWriter.Create(outStream))
            {
                nav.WriteSubtree(writer);
                writer.Flush();
            }
        }

        /// <summary>
        /// For each target, finds the first child element named "file" and adds the attribute there
        /// only if it is absent. An existing value is left as it is.
        /// </summary>
        public static void CreateTargetAttribute(string logConfigFilePath, string attributeName, string attributeValue)
        {
            if (string.IsNullOrEmpty(logConfigFilePath))
                return;

            try
            {
                var doc = new XmlDocument();
                doc.Load(logConfigFilePath);

                var nav = doc.CreateNavigator();
                nav.MoveToFollowing(XPathNodeType.Element);

                var namespaces = nav.GetNamespacesInScope(XmlNamespaceScope.All);
                var manager = new XmlNamespaceManager(nav.NameTable);

                foreach (var ns in namespaces)
                {
                    manager.AddNamespace(ns.Key == "" ? "default" : ns.Key, ns.Value);
                }

                var iter = nav.Select("/default:nlog/default:targets/default:target", manager);

                while (iter.MoveNext())
                {
                    // Looks at elements nested inside each target, such as a file target wrapped
                    // by another target.
                    var attr_iter = iter.Current.SelectChildren(XPathNodeType.Element);

                    while (attr_iter.MoveNext())
                    {
                        if (string.Compare(attr_iter.Current.GetAttribute("name", ""), "file", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // On success the navigator sits on the existing attribute and nothing
                            // changes; on failure it stays on the element, which CreateAttribute
                            // needs.
                            if (!attr_iter.Current.MoveToAttribute(attributeName, ""))
                            {
                                attr_iter.Current.CreateAttribute("", attributeName, "", attributeValue);
                            }

                            break;
                        }
                    }
                }

                // The file is saved even when nothing was added.
                doc.Save(logConfigFilePath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Adds an attribute to the root element only if it is absent, and saves only in that case.
        /// </summary>
        public static void CreateNlogAttribute(string logConfigFilePath, string attributeName, string attributeValue)
        {
            if (string.IsNullOrEmpty(logConfigFilePath))
                return;

            try
            {
                var doc = new XmlDocument();
                doc.Load(logConfigFilePath);

                var root = doc.DocumentElement;

                // Name includes any prefix, so the root must be exactly "nlog".
                if (root != null && root.Name == "nlog")
                {
                    var needSave = false;

                    if (!root.HasAttribute(attributeName))
                    {
                        root.SetAttribute(attributeName, attributeValue);
                        needSave = true;
                    }

                    if (needSave)
                        doc.Save(logConfigFilePath);
                }
                else
                {
                    // This is caught just below, so a wrong root leaves the file unchanged.
                    throw new Exception("Can not Find nlog node : " + logConfigFilePath);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Counterpart of CreateTargetAttribute that only overwrites an attribute already present;
        /// a missing attribute is not added.
        /// </summary>
        public static void UpdateTargetAttribute(string logConfigFilePath, string attributeName, string attributeValue)
        {
            if (string.IsNullOrEmpty(logConfigFilePath))
                return;

            try
            {
                var doc = new XmlDocument();
                doc.Load(logConfigFilePath);

                var nav = doc.CreateNavigator();
                nav.MoveToFollowing(XPathNodeType.Element);

                var namespaces = nav.GetNamespacesInScope(XmlNamespaceScope.All);
                var manager = new XmlNamespaceManager(nav.NameTable);

                foreach (var ns in namespaces)
                {
                    manager.AddNamespace(ns.Key == "" ? "default" : ns.Key, ns.Value);
                }

                var iter = nav.Select("/default:nlog/default:targets/default:target", manager);

                while (iter.MoveNext())
                {
                    var attr_iter = iter.Current.SelectChildren(XPathNodeType.Element);

                    while (attr_iter.MoveNext())
                    {
                        if (string.Compare(attr_iter.Current.GetAttribute("name", ""), "file", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (attr_iter.Current.MoveToAttribute(attributeName, ""))
                            {
                                attr_iter.Current.SetValue(attributeValue);
                            }

                            break;
                        }
                    }
                }

                doc.Save(logConfigFilePath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the attribute from the first file element found under any target. The out value is
        /// "" whenever this returns false.
        /// </summary>
        public static bool TryGetAttributeValue(string logConfigFilePath, string attributeName, out string attributeValue)
        {
            attributeValue = "";

            if (string.IsNullOrEmpty(logConfigFilePath))
                return false;

            try
            {
                var doc = new XmlDocument();
                doc.Load(logConfigFilePath);

                var nav = doc.CreateNavigator();
                nav.MoveToFollowing(XPathNodeType.Element);

                var namespaces = nav.GetNamespacesInScope(XmlNamespaceScope.All);
                var manager = new XmlNamespaceManager(nav.NameTable);

                foreach (var ns in namespaces)
                {
                    manager.AddNamespace(ns.Key == "" ? "default" : ns.Key, ns.Value);
                }

                var iter = nav.Select("/default:nlog/default:targets/default:target", manager);

                while (iter.MoveNext())
                {
                    var attr_iter = iter.Current.SelectChildren(XPathNodeType.Element);

                    while (attr_iter.MoveNext())
                    {
                        if (string.Compare(attr_iter.Current.GetAttribute("name", ""), "file", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            var attrExist = attr_iter.Current.MoveToAttribute(attributeName, "");

                            if (attrExist)
                            {
                                attributeValue = attr_iter.Current.Value;
                            }

                            // The search stops at the first file element, so an attribute on a
                            // later one is never reported.
                            return attrExist;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }
    }
}
