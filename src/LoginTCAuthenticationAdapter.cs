/*
 * Implements the AD FS external authentication adapter. BeginAuthentication draws a random nonce
 * and encodes it with the application ID and username into a request token. It stores the nonce
 * and username in the authentication context and returns the form carrying that token.
 * TryEndAuthentication reads the response token from the posted proof data. It has the response
 * generator decode it against the current time and the configured limit, and it issues a claim
 * only when the nonce, application ID and username all match. Both generators share the API key
 * bytes, and the clock and random source are injected.
 */
using LoginTC.ADFS.Tokens;
using LoginTC.Util.DateTimeFactory;
using LoginTC.Util.Logger;
using LoginTC.Util.Security;
using Microsoft.IdentityServer.Web.Authentication.External;
using System;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;

namespace LoginTC.ADFS {
    public class LoginTCAuthenticationAdapter : IAuthenticationAdapter {

        /// <summary>
        /// NonceKey and UsernameKey name the context entries that carry state from
        /// BeginAuthentication to TryEndAuthentication; ResponseTokenKey names the posted proof
        /// property.
        /// </summary>
        private const string NonceKey = "LoginTCNonce";
        private const string UsernameKey = "LoginTCUsername";
        private const string ResponseTokenKey = "LoginTCResponseToken";
        /// <summary>
        /// 32 random bytes become a 44-character Base64 nonce (11 groups of 3 bytes, 4 characters
        /// each).
        /// </summary>
        private const int NonceSize = 32;

        private Configuration configuration;
        private Logger logger;
        private RandomNumberGenerator randomNumberGenerator;
        private DateTimeFactory dateTimeFactory;

        private TimeSpan tokenLimitTimeSpan;
        private RequestTokenGenerator requestTokenGenerator;
        private ResponseTokenGenerator responseTokenGenerator;

        public IAuthenticationAdapterMetadata Metadata => new LoginTCAuthenticationAdapterMetadata();

        /// <summary>
        /// Wires in the production dependencies: registry-backed configuration, an event-log
        /// logger, a cryptographic RNG and the system clock.
        /// </summary>
        public LoginTCAuthenticationAdapter()
            : this(ConfigurationFactory.Make(),
                  new EventLogLogger("LoginTC AD FS Connector"),
                  new RNGCryptoServiceProvider(),
                  new SystemDateTimeFactory()) {
        }

        public LoginTCAuthenticationAdapter(Configuration configuration, Logger logger, RandomNumberGenerator randomNumberGenerator, DateTimeFactory dateTimeFactory) {
            this.configuration = configuration;
            this.logger = logger;
            this.randomNumberGenerator = randomNumberGenerator;
            this.dateTimeFactory = dateTimeFactory;

            // With the fixed 60-minute setting this is a one-hour span, passed to Extract as the
            // allowed token age.
            tokenLimitTimeSpan = TimeSpan.FromMinutes(this.configuration.TokenTimeLimitMins);

            // Both generators get the same key bytes; they differ only in the identifier each
            // passes to the base class.
            byte[] keyBytes = Encoding.UTF8.GetBytes(this.configuration.ApiKey);
            this.requestTokenGenerator = new RequestTokenGenerator(keyBytes, randomNumberGenerator);
            this.responseTokenGenerator = new ResponseTokenGenerator(keyBytes, randomNumberGenerator);
        }

        public IAdapterPresentation BeginAuthentication(Claim identityClaim, HttpListenerRequest request, IAuthenticationContext context) {

            // A missing claim or value stops here before any token is made. An empty string still
            // passes, but TryEndAuthentication later rejects an empty username.
            if (identityClaim == null || identityClaim.Value == null) {
                throw new ExternalAuthenticationException("Invalid username.", context);
            }

            byte[] nonceBytes = new byte[NonceSize];
            randomNumberGenerator.GetBytes(nonceBytes);

            string nonce = Convert.ToBase64String(nonceBytes);
            string username = identityClaim.Value;

            RequestToken token = new RequestToken() {
                Nonce = nonce,
                ApplicationId = this.configuration.ApplicationId,
                Username = identityClaim.Value
            };

            logger.Log("Showing login page for " + username, SeverityLevel.Information);

            // The request token is generated with the current time from the injected factory.
            string requestToken = requestTokenGenerator.Generate(token, dateTimeFactory.GetDateTime());
            // TryEndAuthentication compares the decoded response against these two entries; if
            // either is absent, it rejects the response.
            context.Data.Add(NonceKey, nonce);
            context.Data.Add(UsernameKey, username);
            return new LoginTCAdapterPresentation(this.configuration, requestToken);
        }

        /// <summary>
        /// Every user is offered this method; no per-user check is made.
        /// </summary>
        public bool IsAvailableForUser(Claim identityClaim, IAuthenticationContext context) {
            return true;
        }

        public void OnAuthenticationPipelineLoad(IAuthenticationMethodConfigData configData) {
        }

        public void OnAuthenticationPipelineUnload() {
        }

        public IAdapterPresentation OnError(HttpListenerRequest request, ExternalAuthenticationException ex) {
            return null;
        }

        public IAdapterPresentation TryEndAuthentication(IAuthenticationContext context, IProofData proofData, HttpListenerRequest request, out Claim[] claims) {
            // The out array is empty on every path except the full match below, including the
            // paths that throw.
            claims = new Claim[0];

            // If any input is missing (proof data, the posted token or either context entry), the
            // code skips to the final throw.
            if (proofData != null &&
                proofData.Properties != null &&
                proofData.Properties.ContainsKey(ResponseTokenKey) &&
                context.Data != null &&
                context.Data.ContainsKey(NonceKey) &&
                context.Data.ContainsKey(UsernameKey)) {

                string nonce = (string) context.Data[NonceKey];
                string username = (string) context.Data[UsernameKey];
                string responseToken = (string) proofData.Properties[ResponseTokenKey];

                try {
                    // Decoding failures arrive as JsonTokenGeneratorException, which is logged and
                    // rethrown as an AD FS exception below.
                    ResponseToken token = responseTokenGenerator.Extract(responseToken, dateTimeFactory.GetDateTime(), tokenLimitTimeSpan);
                    // The length checks stop empty fields from matching. For example, an empty
                    // username claim stored in context could otherwise equal an empty token
                    // username. Any mismatch, such as a nonce from another session, falls through
                    // to the final throw.
                    if (token.Nonce.Length > 0 &&
                        token.ApplicationId.Length > 0 &&
                        token.Username.Length > 0 &&
                        token.Nonce == nonce &&
                        token.ApplicationId == this.configuration.ApplicationId &&
                        token.Username == username) {

                        // Reports the unspecified authentication method, the same one listed in
                        // the adapter metadata.
                        claims = new Claim[] {
                            new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/authenticationmethod",
                                "http://schemas.microsoft.com/ws/2008/06/identity/authenticationmethod/unspecified")
                        };

                        logger.Log("Successfully authenticated " + username, SeverityLevel.Information);
                        // Returning no presentation, with claims filled in, ends the step as
                        // completed.
                        return null;
                    }
                } catch (JsonTokenGeneratorException ex) {
                    // The whole exception, including its message, is logged at Warning level
                    // together with the username.
                    logger.Log(String.Format("Error authenticating {0}: {1}", username, ex), SeverityLevel.Warning);
                    throw new ExternalAuthenticationException("Invalid response token.", ex, context);
                }
            }

            // Reached when inputs are missing or a decoded token fails any field check.
            throw new ExternalAuthenticationException("Invalid response token.", context);
        }
    }
}
