/*
 * Gives typed access to the add-in's stored settings through ApplicationSettingsBase. It holds
 * five user-scoped values for the toolbar's position, row, top, left and visibility, and one
 * read-only application-scoped string of security attachment names.
 */
using System.Configuration;

namespace DalvoNix.Properties
{
    /// <summary>
    /// The toolbar placement kept between sessions, and the names of the security attachment.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single instance so access from several threads is serialized;
        /// Default hands out that same instance.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// User-scoped values can be changed and are written per user by Save; the defaults apply
        /// until a value has been saved.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public int CommandBarPosition
        {
            get { return (int)this["CommandBarPosition"]; }
            set { this["CommandBarPosition"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int CommandBarRowIndex
        {
            get { return (int)this["CommandBarRowIndex"]; }
            set { this["CommandBarRowIndex"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int CommandBarTop
        {
            get { return (int)this["CommandBarTop"]; }
            set { this["CommandBarTop"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int CommandBarLeft
        {
            get { return (int)this["CommandBarLeft"]; }
            set { this["CommandBarLeft"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool CommandBarVisible
        {
            get { return (bool)this["CommandBarVisible"]; }
            set { this["CommandBarVisible"] = value; }
        }

        /// <summary>
        /// Application scope makes this value read-only at run time, which is why it has only a
        /// getter.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("TMSecurity.tms")]
        public string AllSecurityAttachmentNames
        {
            get { return (string)this["AllSecurityAttachmentNames"]; }
        }
    }
}
