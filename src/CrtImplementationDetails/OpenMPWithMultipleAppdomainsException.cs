/*
 * Defines a serializable exception type with no data or message of its own. Its parameterless
 * constructor keeps the default System.Exception text.
 */
namespace CrtImplementationDetails
{
    using System;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters;
    using System.Runtime.Versioning;

    [Serializable]
    internal class OpenMPWithMultipleAppdomainsException : System.Exception
    {
        protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public OpenMPWithMultipleAppdomainsException()
        {
        }
    }
}
