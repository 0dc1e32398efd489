/*
 * Defines a serializable internal exception type whose three constructors pass a message, an inner
 * exception or serialization data straight to System.Exception and add no state of their own.
 */
namespace CrtImplementationDetails
{
    using System;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters;
    using System.Runtime.Versioning;

    [Serializable]
    internal class Exception : System.Exception
    {
        protected Exception(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public Exception(string message, System.Exception innerException) : base(message, innerException)
        {
        }

        public Exception(string message) : base(message)
        {
        }
    }
}
