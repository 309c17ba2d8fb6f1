using System;

namespace pidgen
{
    /// <summary>An API refusal with an actionable message.</summary>
    internal sealed class ApiException : Exception
    {
        /// <summary>
        /// Thrown when the API refuses a request; the message should tell the user what to do next.
        /// </summary>
        public ApiException(string message) : base(message) { }
    }
}
