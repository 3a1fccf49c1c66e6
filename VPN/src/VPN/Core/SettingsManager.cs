/*
 * Keeps one Values object in memory as the single source of every setting and writes all of it
 * back to the file on each change. The getters only read memory, so the file is read only by
 * LoadSettings, and anything set before LoadSettings is replaced if a file exists. Reset and
 * ResetSettings differ only in which fields they clear.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using VPN.API;

namespace VPN.Core
{
    /// <summary>
    /// The app's settings, kept in one JSON file in the user's application data folder. Each
    /// property is saved as soon as it is set.
    /// </summary>
    public class SettingsManager
    {
        /// <summary>
        /// The field names are the JSON keys, so renaming one makes the value in an existing file
        /// load as its default.
        /// </summary>
        private class Values
        {
            public string AccessToken;
            public string RefreshToken;
            public Account Account;
            public string UniqueIdentifier;
            public VpnNode SelectedNode;
            public bool IsGlobalRoutingEnabled;
            public string LanguageCode;
            public int LocalSOCKS5Port;
            public int LocalSOCKS4Port;
        }

        /// <summary>
        /// Until loaded or set, strings are null, routing is false and both ports are 0.
        /// </summary>
        private Values values = new Values();

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalrotiaVPN", "settings.json");

        public string AccessToken { get => values.AccessToken; set { values.AccessToken = value; Save(); } }
        public string RefreshToken { get => values.RefreshToken; set { values.RefreshToken = value; Save(); } }
        public Account Account { get => values.Account; set { values.Account = value; Save(); } }
        public string UniqueIdentifier { get => values.UniqueIdentifier; set { values.UniqueIdentifier = value; Save(); } }
        public VpnNode SelectedNode { get => values.SelectedNode; set { values.SelectedNode = value; Save(); } }
        public bool IsGlobalRoutingEnabled { get => values.IsGlobalRoutingEnabled; set { values.IsGlobalRoutingEnabled = value; Save(); } }
        public string LanguageCode { get => values.LanguageCode; set { values.LanguageCode = value; Save(); } }
        public int LocalSOCKS5Port { get => values.LocalSOCKS5Port; set { values.LocalSOCKS5Port = value; Save(); } }
        public int LocalSOCKS4Port { get => values.LocalSOCKS4Port; set { values.LocalSOCKS4Port = value; Save(); } }

        /// <summary>
        /// A missing file leaves the defaults. False when the file is there but can't be read.
        /// </summary>
        public bool LoadSettings()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var loaded = JsonConvert.DeserializeObject<Values>(File.ReadAllText(FilePath));
                    // A file holding only JSON null deserializes to null; returning here keeps the
                    // current values instead of storing null.
                    if (loaded == null) { return false; }
                    // Keys missing from the file keep the defaults of a new Values.
                    values = loaded;
                }
                return true;
            }
            catch (Exception)
            {
                // Malformed JSON or a failed read lands here and leaves the values as they were.
                return false;
            }
        }

        public void ResetSettings()
        {
            values = new Values();
            Save();
        }

        /// <summary>
        /// On logout: the tokens and the account go, the device's settings stay.
        /// </summary>
        public void Reset()
        {
            values.AccessToken = null;
            values.RefreshToken = null;
            values.Account = null;
            Save();
        }

        private void Save()
        {
            // Needed on the first save, when the folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // Nothing catches a write failure here, so it reaches whoever called the setter or
            // reset.
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(values, Formatting.Indented));
        }
    }
}
