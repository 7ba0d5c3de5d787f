/*
 * Keeps the loaded settings and copies their shared values into the static members that Flow and
 * MillerFileProcessor read. It then starts, stops and reports on every configured flow.
 * ReloadSettings stops the flows, loads the settings again and restarts them if they were running.
 */
using System.Collections.Generic;
using System.Linq;

namespace VelraNor
{
    public class FlowManager
    {
        public Settings? Settings { get; private set; }
        public bool Watching { get; private set; }

        public void LoadSettings()
        {
            Settings? loaded = SettingsStore.Load();
            // When the store returns null, the previous settings and static values stay as they
            // were.
            if (loaded == null)
            {
                return;
            }
            Settings = loaded;
            // These values are static, so they have to be set before any flow is started.
            MillerFileProcessor.MillerExe = Settings.MillerExe;
            Flow.DatabaseManager = Settings.DatabaseManager;
            Flow.EmailManager = Settings.EmailManager;
        }

        public void StartWatching()
        {
            if (Settings?.Flows != null)
            {
                foreach (var flowEntry in Settings.Flows)
                {
                    // The task is discarded, so the flows start concurrently and this method
                    // returns before their first passes finish; failures only show in the logs.
                    _ = flowEntry.Value.StartWatching(Settings.ConnexionProfiles);
                }
            }
            // Set to true even when there are no flows or every flow failed to start.
            Watching = true;
        }

        public void StopWatching()
        {
            if (Settings?.Flows != null)
            {
                foreach (var flowEntry in Settings.Flows)
                {
                    // The result is ignored, and inactive flows simply return false.
                    flowEntry.Value.StopWatching();
                }
            }
            Watching = false;
        }

        public void ReloadSettings()
        {
            // Captured before StopWatching clears Watching.
            bool wasWatching = Watching;
            if (wasWatching)
            {
                StopWatching();
            }
            // The old flows are stopped and the current ones restarted; if loading returned null,
            // those are the same old flows.
            LoadSettings();
            if (wasWatching)
            {
                StartWatching();
            }
        }

        public List<FlowStatus> GetFlowStatuses()
        {
            if (Settings?.Flows == null)
            {
                return new List<FlowStatus>();
            }
            // One status per dictionary entry; the name comes from the flow itself, not from the
            // dictionary key.
            return Settings.Flows.Select(kvp => new FlowStatus
            {
                Name = kvp.Value.Name,
                Active = kvp.Value.Active
            }).ToList();
        }
    }
}
