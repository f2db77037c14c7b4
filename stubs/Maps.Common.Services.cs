// Stand-in for Maps.Common.Services: the registry of services that the host program fills, and the logging
// service with a plain implementation that writes one line a message.
using System;
using System.Collections.Generic;
using System.IO;

namespace Maps.Common.Services
{
    /// <summary>The host registers its services here; the library asks for them by interface.</summary>
    public static class MapsServices
    {
        private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        /// <summary>Registers (or, with null, removes) the service that answers for <typeparamref name="T"/>.</summary>
        public static void RegisterService<T>(T service) where T : class
        {
            lock (services)
            {
                if (service == null)
                    services.Remove(typeof(T));
                else
                    services[typeof(T)] = service;
            }
        }

        /// <summary>The registered service, or null when the host registered none.</summary>
        public static T GetService<T>() where T : class
        {
            lock (services)
            {
                object service;
                return services.TryGetValue(typeof(T), out service) ? (T)service : null;
            }
        }
    }
}

namespace Maps.Common.Services.Logging
{
    public enum Originator
    {
        Perseus
    }

    public interface ILoggingService
    {
        void LogInfo(string message, Originator originator);

        void LogWarning(string message, Originator originator, Exception exception);

        void LogError(string message, Originator originator, Exception exception);
    }

    /// <summary>Writes each message as one line: level, originator, message and the exception if any.</summary>
    public class LineLoggingService : ILoggingService
    {
        private readonly TextWriter writer;

        public LineLoggingService(TextWriter writer)
        {
            this.writer = writer;
        }

        public void LogInfo(string message, Originator originator) => Write("INFO", message, originator, null);

        public void LogWarning(string message, Originator originator, Exception exception) => Write("WARNING", message, originator, exception);

        public void LogError(string message, Originator originator, Exception exception) => Write("ERROR", message, originator, exception);

        private void Write(string level, string message, Originator originator, Exception exception)
        {
            lock (writer)
            {
                writer.WriteLine("{0} [{1}] {2}{3}", level, originator, message, exception == null ? "" : ": " + exception.Message);
            }
        }
    }
}
