/*
 * Gives typed access to the app's configuration through one shared instance. Language can be
 * changed and is saved for each user. The server address and the update scheme, host and port are
 * read-only values that App.config may set, with the defaults shown here used when it does not.
 */
namespace DraroNia.Easy.Windows.Properties {
    using System.Configuration;

    /// <summary>
    /// The app's settings: the language the user chose (saved per user) and the servers' addresses
    /// (App.config).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase {
        /// <summary>
        /// Synchronized wraps the one instance so that it can be used from several threads.
        /// </summary>
        public static Settings Default { get; } = (Settings) Synchronized(new Settings());

        /// <summary>
        /// A user-scoped setting has a setter and is stored for each user; the application-scoped
        /// settings below are read-only.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("en")]
        public string Language {
            get { return (string) this["Language"]; }
            set { this["Language"] = value; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("http://127.0.0.1:5080/")]
        public string ServerAddress => (string) this["ServerAddress"];

        [ApplicationScopedSetting]
        [DefaultSettingValue("http")]
        public string UpdateScheme => (string) this["UpdateScheme"];

        [ApplicationScopedSetting]
        [DefaultSettingValue("127.0.0.1")]
        public string UpdateServer => (string) this["UpdateServer"];

        [ApplicationScopedSetting]
        [DefaultSettingValue("5080")]
        public int UpdatePort => (int) this["UpdatePort"];
    }
}
