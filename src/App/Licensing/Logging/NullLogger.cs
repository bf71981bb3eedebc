/*
 * Implements ILogger with methods that do nothing, so LeaseManager can log unconditionally when no
 * logger is passed to its constructor.
 */
using System;

namespace App.Licensing.Logging
{
    /// <summary>
    /// Logger that discards every message.
    /// </summary>
    internal sealed class NullLogger : ILogger
    {
        /// <summary>
        /// The private constructor keeps this shared instance the only one.
        /// </summary>
        internal static readonly NullLogger Instance = new NullLogger();

        private NullLogger()
        {
        }

        public void Log(string message)
        {
        }

        public void LogWarning(string message)
        {
        }

        public void LogError(string message)
        {
        }

        public void Log(string message, Exception? exception = null)
        {
        }
    }
}
