/*
 * Exception that carries, beside its message, a key string which is set only at construction.
 */
using System;

namespace Drasania.Net {
    public class BadResponseException : Exception {
        public BadResponseException(string message, string key) : base(message) {
            this.key = key;
        }

        public string key {
            get;
            private set;
        }
    }
}
