// Stand-in for the sign-in service behind the page's iframe, which is not rebuilt: no phone, no
// push. It reads the request token with the application's API key and answers at once with a
// response token that echoes the request, as the service does once the user has said yes.
using LoginTC.ADFS.Tokens;
using System;
using System.Text;

namespace AdfsHost {
    public class SignInService {

        /// <summary>
        /// A request token older than this is stale and refused.
        /// </summary>
        private static readonly TimeSpan RequestLimit = TimeSpan.FromMinutes(60);

        private byte[] apiKey;

        public SignInService(string apiKey) {
            this.apiKey = Encoding.UTF8.GetBytes(apiKey);
        }

        /// <summary>
        /// A forged or stale request token ends in a JsonTokenGeneratorException.
        /// </summary>
        public string SignIn(string requestToken) {
            RequestToken request = new RequestTokenGenerator(this.apiKey).Extract(requestToken, DateTime.UtcNow, RequestLimit);
            ResponseToken response = new ResponseToken() {
                Nonce = request.Nonce,
                ApplicationId = request.ApplicationId,
                Username = request.Username
            };
            return new ResponseTokenGenerator(this.apiKey).Generate(response, DateTime.UtcNow);
        }
    }
}
