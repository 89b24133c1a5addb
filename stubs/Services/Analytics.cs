// Stand-in for Unity Analytics (Unity.Services.Analytics): recorded events are logged with their
// parameters, e.g. "[Analytics] Case_started caseName=Chest Pain departmentName=Cardiology".
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Unity.Services.Analytics
{
    public sealed class AnalyticsService
    {
        private bool _collecting;

        public static AnalyticsService Instance { get; private set; } = new AnalyticsService();

        internal static void ResetStandIn() => Instance = new AnalyticsService();

        public void StartDataCollection() => _collecting = true;

        public void RecordEvent(string eventName) => RecordEvent(new CustomEvent(eventName));

        public void RecordEvent(CustomEvent e)
        {
            // As in Unity, nothing is recorded before data collection starts.
            if (!_collecting) return;
            var line = new StringBuilder("[Analytics] ").Append(e.Name);
            foreach (KeyValuePair<string, object> p in e.Parameters) line.Append(' ').Append(p.Key).Append('=').Append(p.Value);
            // Events go only to the log here, while Unity Analytics batches recorded events and
            // uploads them to its service.
            Debug.Log(line.ToString());
        }
    }

    public class CustomEvent
    {
        internal readonly List<KeyValuePair<string, object>> Parameters = new List<KeyValuePair<string, object>>();

        public CustomEvent(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        public void Add(string key, object value) => Parameters.Add(new KeyValuePair<string, object>(key, value));
    }
}
