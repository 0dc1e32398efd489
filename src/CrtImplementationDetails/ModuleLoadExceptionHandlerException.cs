/*
 * Extends ModuleLoadException so one object can carry two failures: the primary one in
 * InnerException and a later one in NestedException. ToString puts both into a single report with
 * marked sections. The custom serialization pair stores and restores the nested exception under
 * the key "NestedException" with type System.Exception, so GetObjectData and the protected
 * constructor must keep that key and type in step.
 */
namespace CrtImplementationDetails
{
    using System;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters;
    using System.Runtime.Versioning;
    using System.Security;

    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        /// <summary>
        /// Placeholders are {0} the runtime type, {1} the message, {2} the primary exception text
        /// and {3} the nested exception text.
        /// </summary>
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
        private System.Exception nestedException;

        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            string memberName;
            Type memberType = typeof(System.Exception);
            memberName = "NestedException";
            // Reads back the value that GetObjectData wrote. Renaming the key on only one side
            // breaks the round trip.
            NestedException = (System.Exception)info.GetValue(memberName, memberType);
        }

        public ModuleLoadExceptionHandlerException(string message, System.Exception innerException, System.Exception nestedException) : base(message, innerException)
        {
            NestedException = nestedException;
        }

        public System.Exception NestedException
        {
            get
            {
                System.Exception retVal = nestedException;

                return retVal;
            }
            set { nestedException = value; }
        }

        public override string ToString()
        {
            object[] args;
            string formattedString;
            string innerExceptionString = null;
            string nestedExceptionString = null;

            formattedString = null;

            // A missing inner or nested exception becomes an empty section, so ToString works when
            // either one is null.
            innerExceptionString = ((InnerException != null) ? InnerException.ToString() : string.Empty);
            nestedExceptionString = ((NestedException != null) ? NestedException.ToString() : string.Empty);

            args = new object[4];
            Type exception_type = GetType();
            args[0] = exception_type;

            args[1] = ((Message != null) ? Message : string.Empty);
            args[2] = ((innerExceptionString != null) ? innerExceptionString : string.Empty);
            args[3] = ((nestedExceptionString != null) ? nestedExceptionString : string.Empty);

            formattedString = string.Format(formatString, args);

            GC.KeepAlive(this);

            string retVal = formattedString;

            return retVal;
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            string memberName;
            System.Exception nestedException;

            // Base data is stored first, so the message, inner exception and stack trace are saved
            // along with the nested exception.
            base.GetObjectData(info, context);

            Type memberType = typeof(System.Exception);
            nestedException = NestedException;
            memberName = "NestedException";

            info.AddValue(memberName, nestedException, memberType);

            GC.KeepAlive(this);
        }
    }
}
