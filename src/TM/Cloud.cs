using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TM.Config
{
    /// <summary>
    /// Settings access: the two ini files shipped beside the add-in and the current user's
    /// registry keys of the product.
    /// </summary>
    public static class Cloud
    {
        public const string SECT_STRINGS = "Strings";
        public const string SECT_RESOURCES = "Resources";
        public const string SECT_TELEMESSAGE = "TeleMessage";
        public const string SECT_GARRAVO = "Toolbar";

        // Registry roots (sub-keys of HKEY_CURRENT_USER).
        public const string _TMRegCur = @"Software\TeleMessage\Current";
        public const string _TMRegABP = @"Software\TeleMessage\ABP";

        // The messaging client's ini and the Outlook plug-in's ini.
        internal static readonly IniFile TmIni = new IniFile("DalvoNix.ini");
        internal static readonly IniFile OutlookIni = new IniFile("DalvoNixOutlook.ini");

        /// <summary>
        /// The folder of the add-in assembly. CodeBase keeps the original folder when the
        /// assembly is shadow-copied.
        /// </summary>
        public static string TMInstallDir
        {
            get { return Path.GetDirectoryName(new Uri(typeof(Cloud).Assembly.CodeBase).LocalPath); }
        }

        #region ini
        public static string get_IniString(string sect, string key, string def = "")
        {
            return OutlookIni.get_IniString(sect, key, def);
        }

        public static bool get_IniBool(string sect, string key, bool def)
        {
            return OutlookIni.GetBool(sect, key, def);
        }

        public static int get_IniInt(string sect, string key, int def)
        {
            return OutlookIni.GetInt(sect, key, def);
        }

        public static string get_TmIniString(string sect, string key, string def)
        {
            return TmIni.get_IniString(sect, key, def);
        }

        public static string get_TmOutlookIniString(string sect, string key, string def)
        {
            return OutlookIni.get_IniString(sect, key, def);
        }
        #endregion

        #region registry
        public static string get_RegString(string name, string def)
        {
            return Uninterrupted(() =>
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_TMRegCur))
                {
                    object value = key == null ? null : key.GetValue(name);
                    return value == null ? def : value.ToString();
                }
            });
        }

        public static void set_RegString(string name, string value, string root = _TMRegCur)
        {
            Uninterrupted(() =>
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(root))
                    key.SetValue(name, value, RegistryValueKind.String);
                return true;
            });
        }

        public static int get_RegInt(string name, int def, string root)
        {
            return Uninterrupted(() =>
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(root))
                {
                    object value = key == null ? null : key.GetValue(name);
                    int result;
                    return value != null && int.TryParse(value.ToString(), out result) ? result : def;
                }
            });
        }

        public static void set_RegInt(string name, int value, string root = _TMRegCur)
        {
            Uninterrupted(() =>
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(root))
                    key.SetValue(name, value, RegistryValueKind.DWord);
                return true;
            });
        }

        /// <summary>
        /// A compose window's worker threads are aborted when it closes. Run in a finally block, a
        /// registry access finishes before the abort takes effect; cut in half it can leave the
        /// registry's file locked (Mono keeps the registry in files).
        /// </summary>
        private static T Uninterrupted<T>(Func<T> access)
        {
            T result = default(T);
            try { }
            finally { result = access(); }
            return result;
        }
        #endregion

        /// <summary>
        /// Gateway URL from the client ini; the "Server" registry value (host:port, written by the
        /// connection-settings dialog) replaces the URL's host:port when present.
        /// </summary>
        internal static string GatewayUrl(string iniKey)
        {
            string url = get_TmIniString(SECT_TELEMESSAGE, iniKey, "");
            string server = get_RegString("Server", "").Trim();
            if (server.Length == 0)
                return url;
            return Regex.Replace(url, "^([A-Za-z]+://)[^/]*", "${1}" + server);
        }
    }

    /// <summary>
    /// One ini file beside the add-in, read on every call so that a changed file is seen at once.
    /// A missing file, section or key gives the default.
    /// </summary>
    public class IniFile
    {
        private readonly string _fileName;

        internal IniFile(string fileName)
        {
            _fileName = fileName;
        }

        public string get_IniString(string sect, string key, string def = "")
        {
            string path = Path.Combine(Cloud.TMInstallDir, _fileName);
            if (!File.Exists(path))
                return def;
            string current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0 && string.Equals(current, sect, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    string value = line.Substring(eq + 1).Trim();
                    if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\""))
                        value = value.Substring(1, value.Length - 2);
                    return value;
                }
            }
            return def;
        }

        internal bool GetBool(string sect, string key, bool def)
        {
            switch (get_IniString(sect, key, "").ToLowerInvariant())
            {
                case "1": case "true": case "yes": return true;
                case "0": case "false": case "no": return false;
                default: return def;
            }
        }

        internal int GetInt(string sect, string key, int def)
        {
            int result;
            return int.TryParse(get_IniString(sect, key, ""), out result) ? result : def;
        }
    }
}
