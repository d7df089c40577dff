using System;
using System.IO;
using System.Xml.Serialization;

namespace _BELDETEC
{
    /// <summary>
    /// Reads and writes the window settings as XML in the user's application-data folder.
    /// </summary>
    public static class LPGWindowSettingsParser
    {
        private static readonly XmlSerializer mSerializer = new XmlSerializer(typeof(LPGWindowSettings));

        public static string SettingsFile
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    "123LPG", "LPGWindowSettings.xml");
            }
        }

        /// <summary>
        /// A missing or unreadable file gives the defaults, so the first start works.
        /// </summary>
        public static LPGWindowSettings ReadSettings()
        {
            try
            {
                using (FileStream lStream = File.OpenRead(SettingsFile))
                {
                    return (LPGWindowSettings)mSerializer.Deserialize(lStream);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException)
            {
                return new LPGWindowSettings();
            }
        }

        public static void WriteSettings(LPGWindowSettings pSettings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            using (FileStream lStream = File.Create(SettingsFile))
            {
                mSerializer.Serialize(lStream, pSettings);
            }
        }
    }
}
