/*
 * Tests the adapter's sign-in flow as AD FS calls it: begin stores per-sign-in data in a Context,
 * respond builds a response token from that data under the API key, and end posts the token back
 * through TryEndAuthentication. Every test gets a new class instance, so each one has a fresh
 * RecordingLogger and adapter. Log output is checked as "Severity: message" strings. The refused
 * helper asserts the one message the adapter gives for any rejected token and returns the
 * exception, so a test can inspect its cause.
 */
using LoginTC.ADFS;
using LoginTC.ADFS.Tokens;
using LoginTC.Util.DateTimeFactory;
using LoginTC.Util.Logger;
using LoginTC.Util.Security;
using Microsoft.IdentityServer.Web.Authentication.External;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace LoginTCADFS.Tests {
    /// <summary>
    /// Sign-in through the adapter as AD FS calls it, with response tokens made as the sign-in
    /// service makes them.
    /// </summary>
    public class AdapterTests {

        /// <summary>
        /// The same key goes into the Configuration and, as UTF-8 bytes, into the token generators,
        /// so tokens built here verify in the adapter.
        /// </summary>
        private const string ApiKey = "api key";
        private const string ApplicationId = "application";

        /// <summary>
        /// The enum's ToString produces prefixes such as "Information: ", which the tests match
        /// with StartsWith.
        /// </summary>
        private class RecordingLogger : Logger {
            public List<string> Messages = new List<string>();

            public override void Log(string message, SeverityLevel severityLevel) {
                Messages.Add(severityLevel + ": " + message);
            }
        }

        private class Context : IAuthenticationContext {
            public Dictionary<string, object> Data { get; } = new Dictionary<string, object>();
        }

        private class ProofData : IProofData {
            public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        }

        /// <summary>
        /// Any adapter built by make logs here, including the one built with make(false).
        /// </summary>
        private RecordingLogger logger = new RecordingLogger();
        private LoginTCAuthenticationAdapter adapter;

        public AdapterTests() {
            adapter = make(true);
        }

        private LoginTCAuthenticationAdapter make(bool localeToggleEnabled) {
            Configuration configuration = new Configuration("api.example.test", ApiKey, ApplicationId, 60, localeToggleEnabled);
            return new LoginTCAuthenticationAdapter(configuration, logger, new RNGCryptoServiceProvider(), new SystemDateTimeFactory());
        }

        private Context begin(string username) {
            Context context = new Context();
            adapter.BeginAuthentication(new Claim(ClaimTypes.WindowsAccountName, username), null, context);
            return context;
        }

        /// <summary>
        /// By default the token echoes the begun request exactly. Each optional argument breaks one
        /// part of it: a different signing key, an issue time ageMins in the past, or a different
        /// user or application. A null username falls back to the stored one.
        /// </summary>
        private static string respond(Context context, string key = ApiKey, int ageMins = 0, string username = null, string applicationId = ApplicationId) {
            ResponseToken token = new ResponseToken() {
                Nonce = (string) context.Data["LoginTCNonce"],
                ApplicationId = applicationId,
                Username = username ?? (string) context.Data["LoginTCUsername"]
            };
            return new ResponseTokenGenerator(Encoding.UTF8.GetBytes(key)).Generate(token, DateTime.UtcNow.AddMinutes(-ageMins));
        }

        /// <summary>
        /// A null token leaves the field out of the proof data altogether. A null return from
        /// TryEndAuthentication means success with no further page to show.
        /// </summary>
        private Claim[] end(Context context, string responseToken) {
            ProofData proofData = new ProofData();
            if (responseToken != null) {
                proofData.Properties.Add("LoginTCResponseToken", responseToken);
            }
            Claim[] claims;
            Assert.Null(adapter.TryEndAuthentication(context, proofData, null, out claims));
            return claims;
        }

        /// <summary>
        /// The message is the same for every cause, so the returned exception is the only way to
        /// see which check failed.
        /// </summary>
        private ExternalAuthenticationException refused(Context context, string responseToken) {
            ExternalAuthenticationException ex = Assert.Throws<ExternalAuthenticationException>(
                () => end(context, responseToken));
            Assert.Equal("Invalid response token.", ex.Message);
            return ex;
        }

        [Fact]
        public void SignInIssuesTheAuthenticationMethodClaim() {
            Context context = begin("alice");
            // The stored nonce decodes from Base64 to 32 bytes.
            Assert.Equal(32, Convert.FromBase64String((string) context.Data["LoginTCNonce"]).Length);

            Claim claim = Assert.Single(end(context, respond(context)));

            Assert.Equal("http://schemas.microsoft.com/ws/2008/06/identity/claims/authenticationmethod", claim.Type);
            Assert.Equal(adapter.Metadata.AuthenticationMethods, new[] { claim.Value });
            // A successful sign-in logs exactly these two messages, in this order, and no
            // warnings.
            Assert.Equal(new[] { "Information: Showing login page for alice", "Information: Successfully authenticated alice" }, logger.Messages);
        }

        [Fact]
        public void PageHandsTheRequestTokenToTheIframe() {
            Context context = new Context();
            IAdapterPresentationForm page = (IAdapterPresentationForm) adapter.BeginAuthentication(
                new Claim(ClaimTypes.WindowsAccountName, "alice"), null, context);
            // Page methods take the LCID on each call, so the same page object is rendered below
            // in more than one language.
            Assert.Equal("LoginTC", page.GetPageTitle(1033));
            Assert.Contains("HTMLFormElement.prototype.submit = function() {", page.GetFormPreRenderHtml(1033));

            // The parameter script, then the form resource, then the sign-out link.
            Match html = Regex.Match(page.GetFormHtml(1033), "^<div id=\"loginArea\"><script type=\"text/javascript\">\r\n" +
                "window.logintc = {strings: {messageExpiredSession: 'Your session has expired. The page will be reloaded.'}, " +
                "params: {url: 'https://api.example.test/iframe/u/application\\?source=LoginTCADFS&version=[0-9.]+', " +
                "applicationId: 'application', requestToken: '([^']+)', displayLocaleToggle: true}};\r\n</script>" +
                "<iframe id=\"authenticationIframe\".*<form method=\"post\" id=\"loginForm\">.*</form>" +
                "<div class=\"groupMargin\">\r\n<a href=\"/adfs/ls/\\?wa=wsignout1.0\">Sign out</a>\r\n</div></div>$", RegexOptions.Singleline);
            // The pattern is anchored at both ends and uses Singleline, so ".*" spans line breaks;
            // the whole form HTML must match, and group 1 captures the request token.
            Assert.True(html.Success);
            // Extracting the token with the API key and a one-minute limit shows it is fresh and
            // carries the nonce, application and user stored in the context.
            RequestToken request = new RequestTokenGenerator(Encoding.UTF8.GetBytes(ApiKey))
                .Extract(html.Groups[1].Value, DateTime.UtcNow, TimeSpan.FromMinutes(1));
            Assert.Equal(new[] { context.Data["LoginTCNonce"], ApplicationId, "alice" }, new[] { request.Nonce, request.ApplicationId, request.Username });

            // LCID 1036 selects the French strings for both the session message and the sign-out
            // link.
            string french = page.GetFormHtml(1036);
            Assert.Contains("messageExpiredSession: 'Votre session a expiré. La page sera rechargée.'", french);
            Assert.Contains(">Se déconnecter</a>", french);
            page = (IAdapterPresentationForm) make(false).BeginAuthentication(new Claim(ClaimTypes.WindowsAccountName, "alice"), null, new Context());
            // LCID 12, the neutral French culture, also renders a page, and the false toggle
            // passed to make reaches the iframe parameters.
            Assert.Contains("displayLocaleToggle: false}", page.GetFormHtml(12));
        }

        [Fact]
        public void MissingClaimStoresNothing() {
            Context context = new Context();
            // A null identity claim is refused before anything goes into the context.
            ExternalAuthenticationException ex = Assert.Throws<ExternalAuthenticationException>(
                () => adapter.BeginAuthentication(null, null, context));
            Assert.Equal("Invalid username.", ex.Message);
            Assert.Empty(context.Data);
        }

        [Fact]
        public void RefusesTokensThatDoNotEchoThisRequest() {
            Context context = begin("alice");
            // A second begin for the same user creates a different nonce, so a token echoing it
            // does not match the first context.
            Context other = begin("alice");
            refused(context, respond(other));
            refused(context, respond(context, username: "bob"));
            refused(context, respond(context, applicationId: "other"));
            // Empty values never match, even when the stored user name is empty too.
            Context empty = begin("");
            refused(empty, respond(empty));
            // A missing token field is refused with the same message.
            refused(context, null);
            string token = respond(context);
            // The token is built before the stored username is removed, so only the missing
            // username can cause the refusal.
            context.Data.Remove("LoginTCUsername");
            refused(context, token);
            // Mismatches like these are refused without logging a warning, unlike the token
            // failures in the next test.
            Assert.DoesNotContain(logger.Messages, message => message.StartsWith("Warning"));
        }

        [Fact]
        public void RefusesTokensThatAreNotGenuineOrFresh() {
            Context context = begin("alice");
            string genuine = respond(context);
            byte[] altered = Convert.FromBase64String(genuine);
            // The lowest byte of the issue time: only the HMAC can tell.
            altered[4] ^= 1;
            RequestToken request = new RequestToken() {
                Nonce = (string) context.Data["LoginTCNonce"],
                ApplicationId = ApplicationId,
                Username = "alice"
            };
            // Each of these fails while the token is being read, not while it is being compared:
            // too old, a request token instead of a response token, a time byte changed so the
            // HMAC no longer matches, a different key, text that is not Base64, and a token cut to
            // 40 characters. Those 40 characters decode to 30 bytes, which is under the 72-byte
            // minimum of time, IV, one block and MAC alone.
            string[] tokens = new[] {
                respond(context, ageMins: 61),
                new RequestTokenGenerator(Encoding.UTF8.GetBytes(ApiKey)).Generate(request, DateTime.UtcNow),
                Convert.ToBase64String(altered),
                respond(context, key: ApiKey + "x"),
                "not a token",
                genuine.Substring(0, 40)
            };
            foreach (string token in tokens) {
                // The inner exception shows that the token reader raised the refusal.
                Assert.IsType<JsonTokenGeneratorException>(refused(context, token).InnerException);
            }
            // Each of these refusals logs exactly one warning that names the user.
            Assert.Equal(tokens.Length, logger.Messages.FindAll(message => message.StartsWith("Warning: Error authenticating alice")).Count);
            // Earlier refusals do not use up the context, so the genuine token still succeeds
            // afterwards.
            Assert.Single(end(context, genuine));
        }

        [Fact]
        public void RegistersAsAnAdapterForEveryUser() {
            IAuthenticationAdapterMetadata metadata = adapter.Metadata;
            Assert.Equal("LoginTC", metadata.AdminName);
            // The neutral English and French cultures.
            Assert.Equal(new[] { 9, 12 }, metadata.AvailableLcids);
            Assert.Equal("LoginTC", metadata.FriendlyNames[12]);
            Assert.Equal("LoginTC", metadata.Descriptions[9]);
            Assert.Equal(new[] { ClaimTypes.WindowsAccountName }, metadata.IdentityClaims);
            Assert.True(metadata.RequiresIdentity);
            // The adapter is available even with a null claim and an empty context.
            Assert.True(adapter.IsAvailableForUser(null, new Context()));
            Assert.Null(adapter.OnError(null, null));
        }
    }
}
