using Newtonsoft.Json;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LoginTC.Util.Security {
    /// <summary>
    /// Makes and reads tokens: the JSON of a T, encrypted with AES under a random IV, then sealed
    /// together with the generator's identifier and the issue time by HMAC-SHA256. A token is the
    /// Base64 of identifier, issue time (ticks), IV, ciphertext and HMAC, in that order.
    /// </summary>
    public class JsonTokenGenerator<T> {

        private const int TimeSize = 8;
        private const int IvSize = 16;
        private const int MacSize = 32;

        private byte[] identifier;
        private byte[] encryptionKey;
        private byte[] macKey;
        private RandomNumberGenerator rng;

        public JsonTokenGenerator(byte[] identifier, byte[] key)
            : this(identifier, key, new RNGCryptoServiceProvider()) {
        }

        /// <summary>
        /// The encryption and MAC keys are both derived from the key bytes, each under its own label.
        /// </summary>
        public JsonTokenGenerator(byte[] identifier, byte[] key, RandomNumberGenerator rng) {
            this.identifier = identifier;
            this.rng = rng;
            using (HMACSHA256 hmac = new HMACSHA256(key)) {
                this.encryptionKey = hmac.ComputeHash(Encoding.ASCII.GetBytes("encryption"));
                this.macKey = hmac.ComputeHash(Encoding.ASCII.GetBytes("authentication"));
            }
        }

        public string Generate(T token, DateTime time) {
            byte[] iv = new byte[IvSize];
            this.rng.GetBytes(iv);
            byte[] plaintext = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(token));
            byte[] ciphertext;
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(this.encryptionKey, iv)) {
                ciphertext = encryptor.TransformFinalBlock(plaintext, 0, plaintext.Length);
            }
            byte[] body = concat(this.identifier, BitConverter.GetBytes(time.Ticks), iv, ciphertext);
            return Convert.ToBase64String(concat(body, computeMac(body, body.Length)));
        }

        /// <summary>
        /// Reads a token back. Every way a token can be refused is a JsonTokenGeneratorException.
        /// </summary>
        public T Extract(string token, DateTime now, TimeSpan limit) {
            byte[] bytes;
            try {
                bytes = Convert.FromBase64String(token ?? "");
            } catch (FormatException ex) {
                throw new JsonTokenGeneratorException("Token is not Base64.", ex);
            }
            // The ciphertext is at least one AES block, the size of an IV.
            int headerSize = this.identifier.Length + TimeSize + IvSize;
            if (bytes.Length < headerSize + IvSize + MacSize) {
                throw new JsonTokenGeneratorException("Token is too short.");
            }
            if (!equalBytes(bytes, 0, this.identifier)) {
                throw new JsonTokenGeneratorException("Token carries another generator's identifier.");
            }
            int bodySize = bytes.Length - MacSize;
            if (!equalBytes(bytes, bodySize, computeMac(bytes, bodySize))) {
                throw new JsonTokenGeneratorException("Token HMAC does not match.");
            }
            DateTime issued = new DateTime(BitConverter.ToInt64(bytes, this.identifier.Length));
            if (now - issued > limit) {
                throw new JsonTokenGeneratorException("Token is older than the time limit.");
            }

            byte[] iv = new byte[IvSize];
            Buffer.BlockCopy(bytes, headerSize - IvSize, iv, 0, IvSize);
            byte[] plaintext;
            try {
                using (Aes aes = Aes.Create())
                using (ICryptoTransform decryptor = aes.CreateDecryptor(this.encryptionKey, iv)) {
                    plaintext = decryptor.TransformFinalBlock(bytes, headerSize, bodySize - headerSize);
                }
            } catch (CryptographicException ex) {
                throw new JsonTokenGeneratorException("Token does not decrypt.", ex);
            }
            try {
                return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(plaintext));
            } catch (JsonException ex) {
                throw new JsonTokenGeneratorException("Token does not deserialize.", ex);
            }
        }

        private byte[] computeMac(byte[] data, int count) {
            using (HMACSHA256 hmac = new HMACSHA256(this.macKey)) {
                return hmac.ComputeHash(data, 0, count);
            }
        }

        /// <summary>
        /// Compares in constant time: every byte is looked at whatever the first difference.
        /// </summary>
        private static bool equalBytes(byte[] data, int offset, byte[] expected) {
            int difference = 0;
            for (int i = 0; i < expected.Length; i++) {
                difference |= data[offset + i] ^ expected[i];
            }
            return difference == 0;
        }

        private static byte[] concat(params byte[][] parts) {
            return parts.SelectMany(part => part).ToArray();
        }
    }
}
