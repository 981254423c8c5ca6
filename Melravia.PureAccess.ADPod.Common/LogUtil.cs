/*
 * Sends each message to two log4net loggers, looked up by the names FileLogger and ConsoleLogger.
 * Debug and Info only log. Both Error overloads also raise the static AppExceptionThrown event,
 * passing the formatted text as the sender. Any exception a subscriber throws is caught and
 * logged, so it never reaches the code that called Error.
 */
using System;
using log4net;

namespace Melravia.PureAccess.ADPod.Common
{
    public static class LogUtil
    {
        #region Static private

        /// <summary>
        /// Both loggers are fetched once, when the class is first used; log4net configuration
        /// decides where each name writes.
        /// </summary>
        private static readonly ILog _fileLogger = LogManager.GetLogger("FileLogger");
        private static readonly ILog _consoleLogger = LogManager.GetLogger("ConsoleLogger");

        /// <summary>
        /// Subscribers receive the message string as the sender, with EventArgs.Empty.
        /// </summary>
        public static event EventHandler AppExceptionThrown;

        #endregion

        #region Public

        public static void Debug(string message)
        {
            _fileLogger.Debug(message);
            _consoleLogger.Debug(message);
        }

        public static void Debug(string message, Exception exception)
        {
            _fileLogger.Debug(message, exception);
            _consoleLogger.Debug(message, exception);
        }

        public static void Info(string message)
        {
            _fileLogger.Info(message);
            _consoleLogger.Info(message);
        }

        public static void Info(string message, Exception exception)
        {
            _fileLogger.Info(message, exception);
            _consoleLogger.Info(message, exception);
        }

        public static void Error(string message)
        {
            _fileLogger.Error(message);
            _consoleLogger.Error(message);

            try
            {
                // Without subscribers the event is null, and invoking it would throw.
                if (AppExceptionThrown != null)
                {
                    // For example, Error("timeout") passes " ADException: timeout", with a leading
                    // space.
                    AppExceptionThrown(" ADException: " + message, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                // If one handler throws, handlers later in the invocation list are not called.
                _fileLogger.Error("Logger Couldn't Send Event", ex);
                _consoleLogger.Error("Logger Couldn't Send Event", ex);
            }
        }

        public static void Error(string message, Exception exception)
        {
            _fileLogger.Error(message, exception);
            _consoleLogger.Error(message, exception);

            try
            {
                if (AppExceptionThrown != null)
                {
                    // If exception is null, reading StackTrace throws; the catch below then logs
                    // it as a send failure.
                    AppExceptionThrown(
                        " ADException: " + message + " Stack Trace: " + exception.StackTrace + " Source: " +
                        exception.Source, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                // This overload logs handler failures at Info, while the one-argument Error logs
                // them at Error.
                _fileLogger.Info("Logger Couldn't Send Event", ex);
                _consoleLogger.Info("Logger Couldn't Send Event", ex);
            }
        }

        #endregion
    }
}
