// The add-in's user settings (local settings dialog, room tags and table, proxy credentials), saved between runs.
namespace acad_bimtools.Properties
{
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single instance so that access through Default from several
        /// threads is serialized; Default always returns this same instance.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default => defaultInstance;

        /// <summary>
        /// Each property reads and writes the base indexer under its own name. When no user value
        /// is stored, the DefaultSettingValue string is converted to the property's type, so Font
        /// starts as Arial and WidthFactor as 1. User-scoped values persist between runs only after
        /// Save is called on the instance.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("Arial")]
        public string Font { get => (string)this["Font"]; set => this["Font"] = value; }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("1")]
        public double WidthFactor { get => (double)this["WidthFactor"]; set => this["WidthFactor"] = value; }

        /// <summary>
        /// Starts at 50 when no user value is stored.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("50")]
        public double Scale { get => (double)this["Scale"]; set => this["Scale"] = value; }

        /// <summary>
        /// Of the five flags RName to RNote, only RName and RArea start as True.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("True")]
        public bool RName { get => (bool)this["RName"]; set => this["RName"] = value; }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("True")]
        public bool RArea { get => (bool)this["RArea"]; set => this["RArea"] = value; }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool RFloor { get => (bool)this["RFloor"]; set => this["RFloor"] = value; }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool RWall { get => (bool)this["RWall"]; set => this["RWall"] = value; }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool RCeiling { get => (bool)this["RCeiling"]; set => this["RCeiling"] = value; }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool RNote { get => (bool)this["RNote"]; set => this["RNote"] = value; }

        /// <summary>
        /// The three proxy settings start as empty strings when no user value has been stored.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string ProxyAddress { get => (string)this["ProxyAddress"]; set => this["ProxyAddress"] = value; }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string ProxyUsername { get => (string)this["ProxyUsername"]; set => this["ProxyUsername"] = value; }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string ProxyPassword { get => (string)this["ProxyPassword"]; set => this["ProxyPassword"] = value; }
    }
}
