using System.Globalization;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Xunit;

// The program keeps its settings in statics (Flow.DatabaseManager, Flow.EmailManager) and resolves
// its configuration folder from the working directory, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelraNor.Tests;

/// <summary>
/// A fresh working directory for one test: the configuration folder (Paths' "C:\VelraNor", a folder
/// of that literal name on Linux), a database file, and the runs of the flows as FlowManager starts them.
/// </summary>
public sealed class Workspace : IDisposable
{
    public const string ServersRoot = "/tmp/velranor-servers";
    public const string ServerPassword = "velranor-secret";

    [ModuleInitializer]
    internal static void UseFrenchCulture()
    {
        // The program is written for a French Windows: dd/MM/yyyy dates and decimal commas.
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("fr-FR");
        CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture;
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("velranor-").FullName;
    public string DbFile => Path.Combine(Root, "velranor.db");

    public Workspace()
    {
        Environment.CurrentDirectory = Root;
        Directory.CreateDirectory(Paths.BaseDirectory);
    }

    public string Dir(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    public void WriteConfig(string fileName, object descriptions)
    {
        File.WriteAllText(Paths.ResolveConfigFile(fileName), JsonConvert.SerializeObject(descriptions, Formatting.Indented));
    }

    public Settings NewSettings(params Flow[] flows)
    {
        var settings = new Settings();
        settings.DatabaseManager.dbFile = DbFile;
        foreach (var flow in flows)
        {
            flow.Active = true;
            settings.Flows[flow.Name] = flow;
        }
        return settings;
    }

    /// <summary>
    /// Saves the settings as the window does, lets FlowManager load and start them, and waits for
    /// the closing row ("Success" or "Failed") of each named file, or until the Logs rows meet the given condition.
    /// </summary>
    public List<LogRow> Run(Settings settings, params string[] fileNames)
    {
        return Run(settings, rows => fileNames.All(f => rows.Any(r => r.FileName == f && (r.Message == "Success" || r.Message == "Failed"))));
    }

    public List<LogRow> Run(Settings settings, Func<List<LogRow>, bool> done)
    {
        SettingsStore.Save(settings);
        var manager = new FlowManager();
        manager.LoadSettings();
        manager.StartWatching();
        try
        {
            return WaitForLogs(done);
        }
        finally
        {
            manager.StopWatching();
        }
    }

    public List<LogRow> WaitForLogs(Func<List<LogRow>, bool> done)
    {
        var dbm = new DatabaseManager { dbFile = DbFile };
        var deadline = DateTime.Now.AddSeconds(30);
        while (true)
        {
            var rows = dbm.GetRecentLogs(1000);
            if (done(rows))
                return rows;
            if (DateTime.Now > deadline)
                throw new TimeoutException("Journal incomplet : " + string.Join(" | ", rows.Select(r => r.FileName + " " + r.Message)));
            Thread.Sleep(200);
        }
    }

    public static string Closing(List<LogRow> rows, string fileName)
    {
        return rows.Single(r => r.FileName == fileName && (r.Message == "Success" || r.Message == "Failed")).Message;
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = Path.GetTempPath();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
