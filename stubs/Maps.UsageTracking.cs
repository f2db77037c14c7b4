// Stand-in for Maps.UsageTracking (the Revulytics usage analytics service): a plain service that keeps the events it is given in a list and sends nothing anywhere.
using System.Collections.Generic;

namespace Maps.UsageTracking
{
    public interface IRevulyticsService
    {
        RevulyticsSdk revulyticsSDK { get; }
    }

    public class RevulyticsSdk
    {
        /// <summary>Each event as category, name, text and custom data, in the order they came.</summary>
        public List<string[]> TrackedEvents { get; } = new List<string[]>();

        public void TrackEventText(string category, string eventName, string text, string custom)
        {
            lock (TrackedEvents)
            {
                TrackedEvents.Add(new[] { category, eventName, text, custom });
            }
        }
    }

    public class RevulyticsService : IRevulyticsService
    {
        public RevulyticsSdk revulyticsSDK { get; } = new RevulyticsSdk();
    }
}
