/*
 * Declares a serializable exception type whose constructors forward an optional message to
 * Exception.
 */
using System;

namespace EirCmd.Tools
{
    [Serializable]
    class ApplicationParamException : Exception
    {
        public ApplicationParamException() { }
        public ApplicationParamException(string message) : base(message) { }
        /// <summary>
        /// Keeps the causing exception reachable through InnerException.
        /// </summary>
        public ApplicationParamException(string message, Exception inner) : base(message, inner) { }
    }
}
