/*
 * Holds the settings read once when the adapter is built: the API host and application ID, the API
 * key that becomes both token keys, the token lifetime in minutes, and the locale toggle flag.
 */
namespace LoginTC.ADFS {
    public class Configuration {
        public string ApiHost { get; }
        public string ApiKey { get; }
        public string ApplicationId { get; }
        public int TokenTimeLimitMins { get; }
        public bool LocaleToggleEnabled { get; }

        public Configuration(string apiHost, string apiKey, string applicationId, int tokenTimeLimitMins, bool localeToggleEnabled) {
            ApiHost = apiHost;
            ApiKey = apiKey;
            ApplicationId = applicationId;
            TokenTimeLimitMins = tokenTimeLimitMins;
            LocaleToggleEnabled = localeToggleEnabled;
        }
    }
}
