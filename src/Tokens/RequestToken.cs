/*
 * Payload of the outgoing request token: nonce, application ID and username, serialized as JSON
 * under camel-case names.
 */
using Newtonsoft.Json;

namespace LoginTC.ADFS.Tokens {
    public class RequestToken {

        [JsonProperty(PropertyName = "nonce")]
        public string Nonce { get; set; }
        [JsonProperty(PropertyName = "applicationId")]
        public string ApplicationId { get; set; }
        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }

    }

}
