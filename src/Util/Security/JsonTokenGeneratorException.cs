using System;

namespace LoginTC.Util.Security {
    /// <summary>
    /// A token that cannot be read back; the message says why.
    /// </summary>
    public class JsonTokenGeneratorException : Exception {
        public JsonTokenGeneratorException(string message)
            : base(message) {
        }

        public JsonTokenGeneratorException(string message, Exception innerException)
            : base(message, innerException) {
        }
    }
}
