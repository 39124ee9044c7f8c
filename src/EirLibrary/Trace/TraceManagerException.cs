/*
 * A serializable exception that carries only a message, or a message with an inner cause, both
 * passed straight to Exception.
 */
using System;

namespace EirLibrary.Trace
{
    [Serializable]
    public class TraceManagerException : Exception
    {
        public TraceManagerException(string message) : base(message) { }
        public TraceManagerException(string message, Exception inner) : base(message, inner) { }
    }
}
