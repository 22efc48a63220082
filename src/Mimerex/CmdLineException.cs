/*
 * Exception raised by command-line parsing for unknown, repeated or unbound arguments, offering
 * the usual message, inner-exception, serialization and parameterless constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Mimerex
{
    /// <summary>
    /// Represents errors during CMD line parameters processing
    /// </summary>
    public class CmdLineException : Exception
    {
        public CmdLineException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        public CmdLineException(string message, Exception innerException) : base(message, innerException) { }
        public CmdLineException(string message) : base(message) { }
        public CmdLineException() { }
    }
}
