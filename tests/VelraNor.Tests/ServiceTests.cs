/*
 * Integration tests that start the service as its own dotnet process inside a temporary Workspace
 * and drive it only through its HTTP API. Each test saves settings with SettingsStore before the
 * process starts, waits in StartService until /api/status answers, then makes its assertions. The
 * process tree is killed in a finally block, so it ends even when an assertion fails.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace VelraNor.Tests;

/// <summary>
/// Starts the service as the README does (its own process, working directory holding "C:\VelraNor")
/// and drives it over http://localhost:8420 as the window does.
/// </summary>
public class ServiceTests
{
    /// <summary>
    /// Lets response property names bind to the C# properties whatever their letter case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// For folder "a", this creates a, a-traites and a-sauvegarde under the workspace root, but
    /// only builds the path of the a-out target.
    /// </summary>
    private static Flow FolderFlow(Workspace ws, string name, string folder) => new Flow
    {
        Name = name,
        Source = new DiskStorageLocation { SourceFolder = ws.Dir(folder), FileExtension = ".csv", ProcessedFolder = ws.Dir(folder + "-traites"), LocalBackupFolder = ws.Dir(folder + "-sauvegarde") },
        StreamProcessor = new BasicFileProcessor(),
        Target = new DiskStorageLocation { TargetFolder = Path.Combine(ws.Root, folder + "-out") },
    };

    private static async Task<Process> StartService(Workspace ws, HttpClient client)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "VelraNor.Service.dll"))
        {
            WorkingDirectory = ws.Root,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        var process = Process.Start(start);
        // Asynchronous reading drains the redirected output and error pipes, so the service does
        // not block once their buffers fill.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Polls up to 100 times with 200 ms pauses, about 20 seconds in all. Any HTTP response,
        // even an error status, counts as started, because only HttpRequestException is retried.
        for (int i = 0; i < 100; i++)
        {
            try
            {
                await client.GetAsync("/api/status");
                return process;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(200);
            }
        }
        // Kills the whole process tree before throwing, so no child process outlives the failed
        // start.
        process.Kill(true);
        throw new TimeoutException("Le service n'a pas démarré");
    }

    private static Task<ServiceStatus> Status(HttpClient client) => client.GetFromJsonAsync<ServiceStatus>("/api/status", JsonOptions);

    [Fact]
    public async Task ServiceStartsTheFlowsReportsTheirLogsAndStops()
    {
        using var ws = new Workspace();
        var inactive = FolderFlow(ws, "inactif", "b");
        var settings = ws.NewSettings(FolderFlow(ws, "copie", "a"), inactive);
        // Set after NewSettings, because NewSettings marks every flow it receives as active.
        inactive.Active = false;
        SettingsStore.Save(settings);
        // Written before the service starts, so the file is already waiting when watching begins.
        File.WriteAllText(Path.Combine(ws.Root, "a", "lot.csv"), "x;y\n1;2\n");

        using var client = new HttpClient { BaseAddress = new Uri("http://localhost:8420") };
        using var service = await StartService(ws, client);
        try
        {
            var status = await Status(client);
            // Settings are loaded at startup, but watching does not begin until it is requested.
            Assert.False(status.Watching);
            Assert.Equal(2, status.FlowCount);
            Assert.Equal(1, status.ActiveFlowCount);

            Assert.True((await client.PostAsync("/api/watching/start", null)).IsSuccessStatusCode);
            Assert.True((await Status(client)).Watching);
            // Waits by reading the workspace database directly rather than the API.
            var rows = ws.WaitForLogs(r => r.Any(l => l.FileName == "lot.csv" && l.Message == "Success"));
            Assert.True(File.Exists(Path.Combine(ws.Root, "a-out", "lot.csv")));

            var logs = await client.GetFromJsonAsync<List<LogRow>>("/api/logs?limit=100", JsonOptions);
            Assert.Equal(rows.Count, logs.Count);
            Assert.Equal((int)LogEntry.LogLevel.Success, logs.Single(l => l.FileName == "lot.csv" && l.Message == "Success").ErrorCode);
            Assert.Contains(logs, l => l.FileName == "lot.csv" && l.FlowName == "copie" && l.ErrorCode == (int)LogEntry.LogLevel.Info);
            // Exactly three rows with limit=3 means the log holds at least three rows at this
            // point.
            Assert.Equal(3, (await client.GetFromJsonAsync<List<LogRow>>("/api/logs?limit=3", JsonOptions)).Count);

            Assert.True((await client.PostAsync("/api/watching/stop", null)).IsSuccessStatusCode);
            Assert.False((await Status(client)).Watching);
        }
        finally
        {
            service.Kill(true);
        }
    }

    [Fact]
    public async Task ReloadPicksUpTheChangedSettings()
    {
        using var ws = new Workspace();
        var settings = ws.NewSettings(FolderFlow(ws, "copie", "a"));
        SettingsStore.Save(settings);

        using var client = new HttpClient { BaseAddress = new Uri("http://localhost:8420") };
        using var service = await StartService(ws, client);
        try
        {
            Assert.Equal(1, (await Status(client)).FlowCount);
            settings.Flows["autre"] = FolderFlow(ws, "autre", "b");
            SettingsStore.Save(settings);
            // Saving the file alone does not change the running service; the count stays 1 until a
            // reload is requested.
            Assert.Equal(1, (await Status(client)).FlowCount);

            Assert.True((await client.PostAsync("/api/settings/reload", null)).IsSuccessStatusCode);
            var status = await Status(client);
            Assert.Equal(2, status.FlowCount);
            // FolderFlow does not set Active, and the test expects only the original flow to count
            // as active.
            Assert.Equal(1, status.ActiveFlowCount);
        }
        finally
        {
            service.Kill(true);
        }
    }
}
