/*
 * Routes Splat log calls, which the Squirrel updater uses, into NLog under a logger named
 * "Squirrel". Write maps each Splat level to the matching NLog method. Dispose flushes all NLog
 * targets so buffered update messages are written out.
 */
using System;
using Splat;

namespace QuavaVex
{
    internal class SquirrelLogLogger : ILogger, IDisposable
    {
        private NLog.Logger _logger = NLog.LogManager.GetLogger("Squirrel");

        public LogLevel Level { get; set; }

        /// <summary>
        /// Each level returns after logging, so a message is written once; any level not listed is
        /// silently dropped.
        /// </summary>
        public void Write(string message, LogLevel logLevel)
        {
            if (logLevel == LogLevel.Debug)
            {
                _logger.Debug(message);
                return;
            }
            if (logLevel == LogLevel.Error)
            {
                _logger.Error(message);
                return;
            }
            if (logLevel == LogLevel.Fatal)
            {
                _logger.Fatal(message);
                return;
            }
            if (logLevel == LogLevel.Info)
            {
                _logger.Info(message);
                return;
            }
            if (logLevel == LogLevel.Warn)
            {
                _logger.Warn(message);
            }
        }

        public void Write(Exception exception, string message, LogLevel logLevel)
        {
            Write(message + " " + exception, logLevel);
        }

        public void Write(string message, Type type, LogLevel logLevel)
        {
            Write(message, logLevel);
        }

        public void Write(Exception exception, string message, Type type, LogLevel logLevel)
        {
            Write(exception, message, logLevel);
        }

        public void Dispose()
        {
            NLog.LogManager.Flush();
        }
    }
}
