/*
 * Keeps one INI file under the roaming application-data folder in memory. The constructor creates
 * the folder and an empty file when they are missing and otherwise loads the file. Set and Load
 * work on the in-memory copy, and Save writes it back, so changes from Set are lost unless Save is
 * called.
 */
using IniParser;
using IniParser.Model;
using System.IO;
using System.Linq;

namespace ObriNo
{
    public class IniSettings
    {
        private string ApplicationDirectory;
        private IniData Settings;
        private string IniFilePath;
        private IniParser.FileIniDataParser IniDataParser = new FileIniDataParser();
        
        /// <summary>
        /// directory is a subfolder name joined to the roaming application-data path, not a full
        /// path.
        /// </summary>
        public IniSettings(string directory, string fileName)
        {
            ApplicationDirectory = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), directory);
            IniFilePath = Path.Combine(ApplicationDirectory, fileName);
            if (!Directory.Exists(ApplicationDirectory))
            {
                Directory.CreateDirectory(ApplicationDirectory);
            }
            if (!File.Exists(IniFilePath))
            {
                Settings = new IniData();
                IniDataParser.WriteFile(IniFilePath, Settings);
            } else
            {
                Settings = IniDataParser.ReadFile(IniFilePath);
            }
        }
        public void Save()
        {
            IniDataParser.WriteFile(IniFilePath, Settings);
        }
        /// <summary>
        /// Creates the section when it is absent, then either adds the key or overwrites its value
        /// through SetConfigValue. The parameters are ordered key, value, section.
        /// </summary>
        public void Set(string key, string value, string section)
        {
            if (Settings == null) throw new System.ArgumentNullException(nameof(Settings));
            // Section names are gathered into a dictionary only to test membership, using the
            // dictionary's default case-sensitive comparison.
            if (!Settings.Sections.ToDictionary(s => s.SectionName, s => s.SectionName).ContainsKey(section))
            {
                Settings?.Sections.AddSection(section);
            }
            if (Settings?[section].ContainsKey(key) == false)
            {
                Settings?[section].AddKey(key, value);
            }
            else
            {
                SetConfigValue(section, key, value);
            }
        }
        /// <summary>
        /// Reads only the in-memory data, so it sees values from Set before Save and never rereads
        /// the file.
        /// </summary>
        public string Load(string key, string section)
        {
            return Settings?[section]?[key];
        }
        private void SetConfigValue(string section, string name, string value)
        {
            if (Settings == null) throw new System.ArgumentNullException(nameof(Settings));
            Settings[section][name] = value;
        }
    }
}
