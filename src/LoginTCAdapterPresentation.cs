/*
 * Renders the page AD FS shows for this adapter. The constructor takes the configuration and the
 * request token produced in BeginAuthentication. GetFormHtml emits an inline script defining a
 * global object with a localized expiry message and the frame URL, application ID, request token
 * and locale-toggle flag. It then appends the form markup from resources and a localized sign-out
 * link. GetFormPreRenderHtml separately wraps a resource script in a script tag.
 */
using LoginTCADFS;
using Microsoft.IdentityServer.Web.Authentication.External;
using System;
using System.Globalization;
using System.Reflection;

namespace LoginTC.ADFS {
    class LoginTCAdapterPresentation : IAdapterPresentation, IAdapterPresentationForm {

        private Configuration configuration;
        private string requestToken;

        public LoginTCAdapterPresentation(Configuration configuration, string requestToken) {
            this.configuration = configuration;
            this.requestToken = requestToken;
        }

        public string GetFormHtml(int lcid) {

            AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();

            // The frame URL combines the configured host and application ID with the executing
            // assembly's name and version as query values.
            string urlFormat = "https://{0}/iframe/u/{1}?source={2}&version={3}";
            string url = string.Format(urlFormat, configuration.ApiHost, configuration.ApplicationId, assemblyName.Name, assemblyName.Version);
            string applicationId = configuration.ApplicationId;
            string displayLocaleToggle = configuration.LocaleToggleEnabled ? "true" : "false";

            // The script comes before Resources.form in the returned markup, so the global is
            // already defined when the form's markup follows. The toggle is inserted unquoted as a
            // JavaScript boolean literal; the other values are single-quoted strings.
            string script = "<script type=\"text/javascript\">\r\n" +
                "window.logintc = {strings: {messageExpiredSession: '" +
                getExpiredAlertMessage(lcid) +
                "'}, params: {url: '" + url + "', applicationId: '" + applicationId + "', requestToken: '" + requestToken + "', displayLocaleToggle: " +
                displayLocaleToggle +
                "}};\r\n</script>";

            // The link points at the AD FS WS-Federation sign-out action (wa=wsignout1.0).
            string signOutLink = "<div class=\"groupMargin\">\r\n" +
                "<a href=\"/adfs/ls/?wa=wsignout1.0\">" +
                getSignOutText(lcid) +
                "</a>\r\n</div>";

            return "<div id=\"loginArea\">" + script + Resources.form + signOutLink + "</div>";
        }

        public string GetFormPreRenderHtml(int lcid) {
            return "<script type=\"text/javascript\">" + Resources.ext + "</script>";
        }

        public string GetPageTitle(int lcid) {
            return "LoginTC";
        }
        /// <summary>
        /// Only French gets its own text; any other two-letter language code falls through to
        /// English.
        /// </summary>
        private static string getSignOutText(int lcid) {
            string language = new CultureInfo(lcid).TwoLetterISOLanguageName.ToLower();
            switch (language) {
                case "fr":
                    return "Se déconnecter";
                case "en":
                default:
                    return "Sign out";
            }

        }

        /// <summary>
        /// Uses the same language choice as getSignOutText, so the alert and the sign-out link
        /// always share a language.
        /// </summary>
        private static string getExpiredAlertMessage(int lcid) {
            string language = new CultureInfo(lcid).TwoLetterISOLanguageName.ToLower();
            switch (language) {
                case "fr":
                    return "Votre session a expiré. La page sera rechargée.";
                case "en":
                default:
                    return "Your session has expired. The page will be reloaded.";
            }
        }
    }
}
