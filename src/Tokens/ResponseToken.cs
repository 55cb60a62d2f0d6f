/*
 * Payload decoded from the posted response token. It has the same three JSON fields as the request
 * token, and each is compared with the stored values.
 */
using Newtonsoft.Json;

namespace LoginTC.ADFS.Tokens {
    public class ResponseToken {

        [JsonProperty(PropertyName = "nonce")]
        public string Nonce { get; set; }
        [JsonProperty(PropertyName = "applicationId")]
        public string ApplicationId { get; set; }
        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }

    }

}
