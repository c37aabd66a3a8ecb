using System;

namespace RvtToCAD.BrariTro
{
    // Carries the HTTP status so callers can branch on it (notably 401 → re-sign-in) instead of
    // parsing message text.
    internal sealed class BrariTroException : Exception
    {
        /// <summary>
        /// A status code of 0 means no HTTP response was received or none applies.
        /// </summary>
        internal BrariTroException(string message, int statusCode = 0, Exception? inner = null)
            : base(message, inner) { StatusCode = statusCode; }

        internal int StatusCode { get; }

        internal bool IsUnauthorized => StatusCode == 401;
    }
}
