/*
 * Service VelraNor : charge Settings.json (SettingsStore, via FlowManager), puis répond à la
 * fenêtre de configuration en HTTP sur http://localhost:8420 (état, journaux, démarrage et arrêt
 * de la surveillance des flux, rechargement des réglages).
 */
using VelraNor;

var flowManager = new FlowManager();
flowManager.LoadSettings();

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://localhost:8420");
var app = builder.Build();

app.MapGet("/api/status", () =>
{
    var flows = flowManager.GetFlowStatuses();
    return new ServiceStatus
    {
        Watching = flowManager.Watching,
        FlowCount = flows.Count,
        ActiveFlowCount = flows.Count(f => f.Active)
    };
});
app.MapGet("/api/logs", (int limit) => Flow.DatabaseManager?.GetRecentLogs(limit) ?? new List<LogRow>());
app.MapPost("/api/watching/start", () => flowManager.StartWatching());
app.MapPost("/api/watching/stop", () => flowManager.StopWatching());
app.MapPost("/api/settings/reload", () => flowManager.ReloadSettings());

app.Run();
