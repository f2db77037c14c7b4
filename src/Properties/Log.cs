/*
 * Static helpers that forward messages to the logging service and tag each one with the Perseus
 * originator.
 */
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using System;


namespace Rendario.Applications.Perseus.Project.Properties
{
    static class Log
    {
        /// <summary>
        /// Resolved from MapsServices on every call instead of being cached.
        /// </summary>
        private static ILoggingService loggingService
        {
            get { return MapsServices.GetService<ILoggingService>(); }
        }

        public static void Info(string logMessage)
        {
            loggingService.LogInfo(logMessage, Originator.Perseus);
        }

        public static void Warning(string logMessage)
        {
            // Warnings carry no exception, so null is passed for it.
            loggingService.LogWarning(logMessage, Originator.Perseus, null);
        }

        public static void Error(string logMessage, Exception exception = null)
        {
            loggingService.LogError(logMessage, Originator.Perseus, exception);
        }
    }
}
