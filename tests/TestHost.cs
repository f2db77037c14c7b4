using System;
using System.IO;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Xunit;

// The services live in one static registry, as in the host program: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rendario.Applications.Perseus.Project.Tests
{
    /// <summary>Does the host program's part for the tests: registers the services and makes temp folders.</summary>
    internal static class TestHost
    {
        public static readonly StringWriter Log = new StringWriter();

        public static void RegisterServices()
        {
            MapsServices.RegisterService<ILoggingService>(new LineLoggingService(Log));
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "perseus-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
