using System;
using System.Runtime.Serialization;

namespace DllLoader
{
    /// <summary>
    /// Thrown in the temporary AppDomain when a plugin's public key token differs from the loader's;
    /// serializable so that it reaches the caller's domain.
    /// </summary>
    [Serializable]
    public class SignatureException : Exception
    {
        public SignatureException(string message) : base(message) { }

        protected SignatureException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
