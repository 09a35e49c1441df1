/*
 * A thin static front over a single log4net logger named after this class. Error is an extension
 * method, so a caller can write ex.Error() to log the message and the exception.
 */
using log4net;
using System;

namespace Caldania.DigitalSignature.Utils
{
    /// <summary>
    /// Scrive nel log del programma (log4net)
    /// </summary>
    public static class Logger
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(Logger));

        public static void Info(string message) => _log.Info(message);

        public static void Warn(object message) => _log.Warn(message);

        public static void Error(this Exception ex) => _log.Error(ex.Message, ex);
    }
}
