/*
 * Logging extensions on NLog's ILogger, one for each level from Trace to Fatal, all with the same
 * steps. The compiler fills in the caller's member name, source path and line number at each call
 * site. These are attached to the event, so call-site layouts show the real caller and not these
 * wrappers. Nothing is built when the level is disabled.
 */
using NLog;
using System;
using System.Runtime.CompilerServices;

namespace PriviTec.Log
{
    public static class PluginLoggerExtension
    {
        /// <summary>
        /// Only message is meant to be passed; the three caller parameters are filled by the
        /// compiler.
        /// </summary>
        public static void WriteTrace(this ILogger logger, string message, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            if (logger.IsEnabled(LogLevel.Trace))
            {
                // The null format provider picks the overload that takes the message as an object,
                // not as a format template, so braces in it are not read as placeholders.
                var logEventInfo = LogEventInfo.Create(LogLevel.Trace, logger.Name, (IFormatProvider)null, message);
                // The class name is left null, and only the member, file and line from the call
                // site are recorded.
                logEventInfo.SetCallerInfo(null, callerMemberName, callerFilePath, callerLineNumber);
                // Passing the logger's own type as the wrapper type lets NLog skip its frames when
                // it resolves the call site.
                logger.Log(logger.GetType(), logEventInfo);
            }
        }

        /// <summary>
        /// Same steps as WriteTrace, at Debug level.
        /// </summary>
        public static void WriteDebug(this ILogger logger, string message, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                var logEventInfo = LogEventInfo.Create(LogLevel.Debug, logger.Name, (IFormatProvider)null, message);
                logEventInfo.SetCallerInfo(null, callerMemberName, callerFilePath, callerLineNumber);
                logger.Log(logger.GetType(), logEventInfo);
            }
        }

        /// <summary>
        /// Same steps at Info level, which LogConfiguration uses when it reports setup.
        /// </summary>
        public static void WriteInfo(this ILogger logger, string message, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            if (logger.IsEnabled(LogLevel.Info))
            {
                var logEventInfo = LogEventInfo.Create(LogLevel.Info, logger.Name, (IFormatProvider)null, message);
                logEventInfo.SetCallerInfo(null, callerMemberName, callerFilePath, callerLineNumber);
                logger.Log(logger.GetType(), logEventInfo);
            }
        }

        /// <summary>
        /// Same steps at Warn level.
        /// </summary>
        public static void WriteWarn(this ILogger logger, string message, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            if (logger.IsEnabled(LogLevel.Warn))
            {
                var logEventInfo = LogEventInfo.Create(LogLevel.Warn, logger.Name, (IFormatProvider)null, message);
                logEventInfo.SetCallerInfo(null, callerMemberName, callerFilePath, callerLineNumber);
                logger.Log(logger.GetType(), logEventInfo);
            }
        }

        /// <summary>
        /// Same steps at Error level.
        /// </summary>
        public static void WriteError(this ILogger logger, string message, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                var logEventInfo = LogEventInfo.Create(LogLevel.Error, logger.Name, (IFormatProvider)null, message);
                logEventInfo.SetCallerInfo(null, callerMemberName, callerFilePath, callerLineNumber);
                logger.Log(logger.GetType(), logEventInfo);
            }
        }

        /// <summary>
        /// Same steps at Fatal, the highest level.
        /// </summary>
        public static void WriteFatal(this ILogger logger, string message, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
        {
            if (logger.IsEnabled(LogLevel.Fatal))
            {
                var logEventInfo = LogEventInfo.Create(LogLevel.Fatal, logger.Name, (IFormatProvider)null, message);
                logEventInfo.SetCallerInfo(null, callerMemberName, callerFilePath, callerLineNumber);
                logger.Log(logger.GetType(), logEventInfo);
            }
        }
    }
}
