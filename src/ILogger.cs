using System;
using System.Runtime.CompilerServices;

namespace Logging
{
    /// <summary>
    /// Basic logger interface.
    /// </summary>
    public interface ILogger : IDisposable
    {
        /// <summary>
        /// Logs a warning message.
        /// </summary>
        /// <param name="msg">
        /// The message to be logged.
        /// </param>
        void Warning(string msg);

        /// <summary>
        /// Logs an error message.
        /// </summary>
        /// <param name="msg">
        /// The message to be logged.
        /// </param>
        void Error(string msg);

        /// <summary>
        /// Logs an exception.
        /// </summary>
        /// <param name="ex">
        /// The exception to be logged.
        /// </param>
        void Error(Exception ex);

        /// <summary>
        /// Logs a debug message.
        /// </summary>
        /// <param name="msg">
        /// The message to be logged.
        /// </param>
        void Debug(string msg);

        /// <summary>
        /// Logs a verbose message.
        /// </summary>
        /// <param name="msg">
        /// The message to be logged.
        /// </param>
        void Verbose(string msg);

        /// <summary>
        /// Logs the entry/exit of a method.
        /// </summary>
        /// <param name="method">
        /// The method to be logged. (optional)
        /// </param>
        /// <returns>
        /// An <see cref="IDisposable"/> object that can be used to mark the exit from <paramref name="method"/>.
        /// </returns>
        IDisposable TraceEntryAndExit([CallerMemberName] string method = null);
    }
}
