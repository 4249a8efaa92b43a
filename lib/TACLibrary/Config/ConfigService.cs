/*
 * Keeps user settings as <Setting> elements under a <Settings> root, each with a Key attribute, an
 * optional Section attribute and a text value. Every get and set loads the file again under a lock
 * on the single instance, so calls within this process run one at a time; a missing file reads as
 * an empty root. A write saves a .tmp file beside the settings file and moves it over the
 * original. LibraryPath and AnalysisResultsDirectory fall back to folders under SettingsFolder,
 * and GetArrayConfig finds an array type's configuration file in the library folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace TACLibrary.Config
{
    /// <summary>
    /// The user settings: an XML file of (section, key, value) entries in <see cref="SettingsFolder"/>.
    /// Every read loads the file again, so values written by another process (the TAC viewer) are seen.
    /// </summary>
    public class ConfigService
    {
        private const string SettingsFileName = "TAC.settings.xml";
        /// <summary>
        /// The lock orders calls only within this process; other processes reach the file only
        /// through the file-sharing flags in Load.
        /// </summary>
        private readonly object _lock = new object();

        public static ConfigService Instance { get; } = new ConfigService();

        /// <summary>The env var TAC_CONFIG_DIR when set, else %LOCALAPPDATA%/TAC.</summary>
        public static string SettingsFolder
        {
            get
            {
                // An empty variable is treated as unset, the same as a missing one.
                string dir = Environment.GetEnvironmentVariable("TAC_CONFIG_DIR");
                return string.IsNullOrEmpty(dir)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TAC")
                    : dir;
            }
        }

        internal static string SettingsFile
        {
            get { return Path.Combine(SettingsFolder, SettingsFileName); }
        }

        private ConfigService()
        {
        }

        /// <summary>The setting LibraryPath, else SettingsFolder/Library (created when missing).</summary>
        public string LibraryPath
        {
            get
            {
                // A stored path is returned as it is, without being created; only the default
                // Library folder is created, on each read while no path is stored.
                string path = GetConfigValue("LibraryPath");
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(SettingsFolder, "Library");
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }

        public string AnalysisResultsDirectory
        {
            // Unlike LibraryPath, the default Results folder is not created here.
            get { return GetConfigValue("AnalysisResultsDirectory", null, Path.Combine(SettingsFolder, "Results")); }
            set { SetConfigValue("AnalysisResultsDirectory", value); }
        }

        public string GetConfigValue(string key, string section = null, string defaultValue = null)
        {
            lock (_lock)
            {
                XDocument doc;
                try
                {
                    doc = Load();
                }
                catch (IOException)
                {
                    // Only IOException falls back to the default; a malformed file makes
                    // XDocument.Load throw XmlException, which reaches the caller.
                    return defaultValue;
                }
                XElement entry = Find(doc, key, section);
                // An entry that is present but empty returns "" rather than the default.
                return entry == null ? defaultValue : entry.Value;
            }
        }

        public bool GetConfigValueBool(string key, string section, bool defaultValue)
        {
            bool value;
            // A missing value, or text other than true or false (in any case), gives defaultValue.
            return bool.TryParse(GetConfigValue(key, section), out value) ? value : defaultValue;
        }

        /// <summary>Sets the value; null removes the entry.</summary>
        public void SetConfigValue(string key, string value, string section = null)
        {
            lock (_lock)
            {
                // Unlike GetConfigValue, an IOException while loading reaches the caller here.
                XDocument doc = Load();
                XElement entry = Find(doc, key, section);
                if (value == null)
                {
                    // Removing a key that is not stored returns without writing the file.
                    if (entry == null) { return; }
                    entry.Remove();
                }
                else if (entry == null)
                {
                    // The Section attribute is left out for a null section, which Find reads back
                    // as null, so the new entry matches later lookups.
                    doc.Root.Add(new XElement("Setting",
                        section == null ? null : new XAttribute("Section", section),
                        new XAttribute("Key", key), value));
                }
                else
                {
                    entry.Value = value;
                }

                Directory.CreateDirectory(SettingsFolder);
                string temp = SettingsFile + ".tmp";
                doc.Save(temp);
                // With overwrite set to true, the move replaces the existing settings file.
                File.Move(temp, SettingsFile, true);
            }
        }

        /// <summary>The array configuration LibraryPath/&lt;arrayType&gt;.config; null when absent unless throwWhenMissing.</summary>
        public TACArrayConfig GetArrayConfig(string arrayType, bool throwWhenMissing = false)
        {
            string libraryPath = LibraryPath;
            string path = Path.Combine(libraryPath, arrayType + TACArrayConfig.FileExtension);
            if (!File.Exists(path))
            {
                if (throwWhenMissing)
                {
                    throw new FileNotFoundException(string.Format(
                        "No configuration file for array type {0} in the library folder {1}.", arrayType, libraryPath), path);
                }
                return null;
            }
            return TACArrayConfig.Load(path, arrayType);
        }

        private static XDocument Load()
        {
            if (!File.Exists(SettingsFile))
            {
                return new XDocument(new XElement("Settings"));
            }
            // Sharing ReadWrite and Delete lets another writer change or replace the file while it
            // is open here.
            using (var stream = new FileStream(SettingsFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                return XDocument.Load(stream);
            }
        }

        private static XElement Find(XDocument doc, string key, string section)
        {
            // Key and Section compare with case-sensitive ==; a null section matches only entries
            // that have no Section attribute.
            return doc.Root.Elements("Setting").FirstOrDefault(e =>
                (string)e.Attribute("Key") == key && (string)e.Attribute("Section") == section);
        }
    }
}
