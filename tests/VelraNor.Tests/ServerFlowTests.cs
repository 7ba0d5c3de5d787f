using System.Data.SQLite;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VelraNor.Tests;

/// <summary>
/// Flows through the real servers that tests/start-servers.sh starts on 127.0.0.1.
/// </summary>
public class ServerFlowTests
{
    /// <summary>
    /// Thirty-two hex digits from a new Guid, set once when the class is first used and shared by
    /// every test here.
    /// </summary>
    private static readonly string Run = Guid.NewGuid().ToString("N");

    private static ConnexionProfile Profile(string name, int port, ConnexionProfile.EType type = ConnexionProfile.EType.FTP, string server = "127.0.0.1") => new ConnexionProfile
    {
        Name = name, Server = server, Port = port, UserName = "velranor", Password = Workspace.ServerPassword, Type = type,
    };

    /// <summary>
    /// Creates the folder and any missing parents, then gives read, write and execute to owner,
    /// group and others on the last folder only, so a parent that must be writable has to be passed
    /// in separately.
    /// </summary>
    private static string ServerDir(string path)
    {
        var dir = Directory.CreateDirectory(Path.Combine(Workspace.ServersRoot, path));
        // The SFTP user is not root: let it delete what the test drops there.
        dir.UnixFileMode = (UnixFileMode)0b111_111_111;
        return dir.FullName;
    }

    /// <summary>
    /// The source holds a Latin-1 CSV with é, compared byte for byte on the server, and a .txt file
    /// the .CSV filter must skip; FTP paths start at the server root, SFTP paths at the full
    /// ServersRoot path.
    /// </summary>
    private static void RemoteFolderFlow(ConnexionProfile.EType type, string root, string remoteRoot)
    {
        using var ws = new Workspace();
        var input = ServerDir($"{root}/{Run}-{type}/in");
        File.WriteAllText(Path.Combine(input, "commandes.csv"), "a;b\n1;é\n", Encoding.Latin1);
        File.WriteAllText(Path.Combine(input, "lisezmoi.txt"), "pas pour ce flux");
        // The {Run}-{type} folder was created above with default rights; opening it lets the flow
        // create out/lot beneath it, which the test never creates itself.
        ServerDir($"{root}/{Run}-{type}");
        var settings = ws.NewSettings(new Flow
        {
            Name = "distant",
            Source = new FtpStorageLocation { ProfileName = "serveur", FileExtension = ".CSV", SourceFolder = $"{remoteRoot}/{Run}-{type}/in", LocalBackupFolder = Path.Combine(ws.Root, "sauvegarde"), InspectionInterval = 1 },
            StreamProcessor = new BasicFileProcessor(),
            Target = new FtpStorageLocation { ProfileName = "serveur", TargetFolder = $"{remoteRoot}/{Run}-{type}/out/lot" },
        });
        // The FTP profile uses port 2121 and the SFTP one 2222.
        settings.ConnexionProfiles.Add(Profile("serveur", type == ConnexionProfile.EType.FTP ? 2121 : 2222, type));

        var rows = ws.Run(settings, "commandes.csv");

        Assert.Equal("Success", Workspace.Closing(rows, "commandes.csv"));
        Assert.Equal("a;b\n1;é\n", File.ReadAllText(Path.Combine(Workspace.ServersRoot, root, $"{Run}-{type}", "out", "lot", "commandes.csv"), Encoding.Latin1));
        // The fetched CSV is deleted from the server while lisezmoi.txt stays.
        Assert.Equal(new[] { "lisezmoi.txt" }, Directory.GetFiles(input).Select(Path.GetFileName));
        var backup = Assert.Single(Directory.GetFiles(Path.Combine(ws.Root, "sauvegarde")));
        Assert.EndsWith("-commandes.csv", backup);
        // No row may start with KO, so connecting and transferring logged no error.
        Assert.DoesNotContain(rows, r => r.Message.StartsWith("KO"));
    }

    [Fact]
    public void FtpFlowFetchesFiltersUploadsDeletesAndBacksUp() => RemoteFolderFlow(ConnexionProfile.EType.FTP, "ftp", "");

    [Fact]
    public void SftpFlowFetchesFiltersUploadsDeletesAndBacksUp() => RemoteFolderFlow(ConnexionProfile.EType.sFTP, "sftp", Workspace.ServersRoot + "/sftp");

    [Fact]
    public void OrderPdfLandsInItsDatedCustomerFolderAndUnknownOrderFails()
    {
        using var ws = new Workspace();
        var order = new Dictionary<string, string>
        {
            ["NUM COMMANDE"] = "C1", ["CLIENT"] = "Mairie de Saint-Denis", ["DATE"] = "03/02/2026",
            ["Zone privee FONCTION"] = "USAGER", ["TYPE FACTURE"] = "A",
        };
        var dbm = new DatabaseManager { dbFile = ws.DbFile };
        dbm.AddOrUpdateOrder("C1", DateTime.Now, JsonConvert.SerializeObject(order));
        // C1's JSON is already serialized, so clearing DATE here leaves only C2's stored order
        // without a date.
        order["DATE"] = "";
        dbm.AddOrUpdateOrder("C2", DateTime.Now, JsonConvert.SerializeObject(order));
        var pdf = new byte[2048];
        new Random(3).NextBytes(pdf);
        foreach (var name in new[] { "FACT_C1.pdf", "FACT_C2.pdf", "FACT_C9.pdf" })
            File.WriteAllBytes(Path.Combine(ws.Dir("pdf"), name), pdf);
        var settings = ws.NewSettings(new Flow
        {
            Name = "factures",
            Source = new DiskStorageLocation { SourceFolder = ws.Dir("pdf"), FileExtension = ".pdf", ProcessedFolder = ws.Dir("traites"), LocalBackupFolder = ws.Dir("sauvegarde") },
            StreamProcessor = new BasicFileProcessor(),
            Target = new OrderFtpStorageLocation { ProfileName = "ftp", TargetFolder = $"/{Run}-factures", SubFolderField = "CLIENT", SubFolderDateField = "DATE" },
        });
        settings.ConnexionProfiles.Add(Profile("ftp", 2121));

        var rows = ws.Run(settings, "FACT_C1.pdf", "FACT_C2.pdf", "FACT_C9.pdf");

        Assert.Equal("Success", Workspace.Closing(rows, "FACT_C1.pdf"));
        // Expected path: year 2026 and month 02 from DATE 03/02/2026, then CLIENT with spaces
        // turned to dashes; the file name joins the client shortened to Mairie-de-Saint, FACT, USA
        // from the FONCTION value USAGER, the date as 03022026, the order C1 and TYPE FACTURE A.
        string remote = $"/{Run}-factures/2026/02/Mairie-de-Saint-Denis/Mairie-de-Saint_FACT_USA_03022026_C1_A.pdf";
        Assert.Equal(pdf, File.ReadAllBytes(Workspace.ServersRoot + "/ftp" + remote));
        using (var connection = new SQLiteConnection($"Data Source={ws.DbFile};Version=3;"))
        {
            connection.Open();
            using var cmd = new SQLiteCommand("SELECT PDFUploadedFile, PDFUploadedTime FROM Orders WHERE OrderID='C1'", connection);
            using var reader = cmd.ExecuteReader();
            Assert.True(reader.Read());
            // The upload is recorded on the order row with its remote path and a time.
            Assert.Equal(remote, reader["PDFUploadedFile"]);
            Assert.NotEqual(DBNull.Value, reader["PDFUploadedTime"]);
        }
        Assert.Equal("Failed", Workspace.Closing(rows, "FACT_C9.pdf"));
        Assert.Contains(rows, r => r.FileName == "FACT_C9.pdf" && r.Message.Contains("Can't find order in processed orders"));
        // FACT_C9 has no order row, so it fails and remains in the source folder.
        Assert.True(File.Exists(Path.Combine(ws.Root, "pdf", "FACT_C9.pdf")));
        // An order without a readable date is not filed under year 0001: the PDF stays in its folder.
        Assert.Equal("Failed", Workspace.Closing(rows, "FACT_C2.pdf"));
        Assert.Contains(rows, r => r.FileName == "FACT_C2.pdf" && r.Message.Contains("Error converting value"));
        Assert.True(File.Exists(Path.Combine(ws.Root, "pdf", "FACT_C2.pdf")));
    }

    [Fact]
    public void MillerTurnsCsvIntoJsonAndCopiesWithoutArguments()
    {
        using var ws = new Workspace();
        // clients.csv goes through Miller to JSON, brut.csv through Miller with no arguments and
        // must come back as the same text, and boiteux.csv has a row with one value too many.
        File.WriteAllText(Path.Combine(ws.Dir("json"), "clients.csv"), "id,nom\n1,Dupont\n2,Martin\n");
        File.WriteAllText(Path.Combine(ws.Dir("brut"), "brut.csv"), "id,nom\n3,Durand\n");
        File.WriteAllText(Path.Combine(ws.Dir("boiteux"), "boiteux.csv"), "id,nom\n4,Petit,en trop\n");
        var settings = ws.NewSettings(
            new Flow
            {
                Name = "miller-json",
                Source = new DiskStorageLocation { SourceFolder = ws.Dir("json"), FileExtension = ".csv", ProcessedFolder = ws.Dir("t1"), LocalBackupFolder = ws.Dir("s1") },
                StreamProcessor = new MillerFileProcessor { MillerArguments = "--icsv --ojson cat" },
                Target = new DiskStorageLocation { TargetFolder = Path.Combine(ws.Root, "out1") },
            },
            new Flow
            {
                Name = "miller-copie",
                Source = new DiskStorageLocation { SourceFolder = ws.Dir("brut"), FileExtension = ".csv", ProcessedFolder = ws.Dir("t2"), LocalBackupFolder = ws.Dir("s2") },
                StreamProcessor = new MillerFileProcessor(),
                Target = new DiskStorageLocation { TargetFolder = Path.Combine(ws.Root, "out2") },
            },
            new Flow
            {
                Name = "miller-erreur",
                Source = new DiskStorageLocation { SourceFolder = ws.Dir("boiteux"), FileExtension = ".csv", ProcessedFolder = ws.Dir("t3"), LocalBackupFolder = ws.Dir("s3") },
                StreamProcessor = new MillerFileProcessor { MillerArguments = "--icsv --ojson cat" },
                Target = new DiskStorageLocation { TargetFolder = Path.Combine(ws.Root, "out3") },
            });
        settings.MillerExe = "mlr";

        var rows = ws.Run(settings, "clients.csv", "brut.csv", "boiteux.csv");

        Assert.Equal("Success", Workspace.Closing(rows, "clients.csv"));
        // The output keeps the .csv name though it holds JSON, and id is expected as a number, so
        // the second record reads 2.
        var json = JArray.Parse(File.ReadAllText(Path.Combine(ws.Root, "out1", "clients.csv")));
        Assert.Equal(new[] { "Dupont", "Martin" }, json.Select(o => (string)o["nom"]));
        Assert.Equal(2, (int)json[1]["id"]);
        Assert.Equal("id,nom\n3,Durand\n", File.ReadAllText(Path.Combine(ws.Root, "out2", "brut.csv")));
        // Miller stops on the ragged row with a non-zero exit code: the file fails and stays in its folder.
        Assert.Equal("Failed", Workspace.Closing(rows, "boiteux.csv"));
        // No target folder is created for the failed file.
        Assert.False(Directory.Exists(Path.Combine(ws.Root, "out3")));
        Assert.True(File.Exists(Path.Combine(ws.Root, "boiteux", "boiteux.csv")));
    }

    [Fact]
    public void SuccessfulFlowSendsAnEmailOverStartTls()
    {
        using var ws = new Workspace();
        File.WriteAllText(Path.Combine(ws.Dir("in"), "a.csv"), "x");
        // A random suffix makes the subject unique, so a message left by another run in the shared
        // maildir cannot end the wait.
        string flowName = "courriel-" + Guid.NewGuid().ToString("N")[..8];
        var settings = ws.NewSettings(new Flow
        {
            Name = flowName,
            Source = new DiskStorageLocation { SourceFolder = ws.Dir("in"), FileExtension = ".csv", ProcessedFolder = ws.Dir("t"), LocalBackupFolder = ws.Dir("s") },
            StreamProcessor = new BasicFileProcessor(),
            Target = new DiskStorageLocation { TargetFolder = Path.Combine(ws.Root, "out") },
        });
        settings.EmailManager = new EmailManager
        {
            Server = "127.0.0.1", Port = 2525, Username = "velranor", Password = Workspace.ServerPassword,
            From = "velranor@localhost", To = "exploitation@localhost",
        };
        // The test run trusts the certificate that start-servers.sh made for the SMTP server.
        var trusted = X509Certificate2.CreateFromPem(File.ReadAllText(Workspace.ServersRoot + "/smtp-cert.pem"));
        bool tlsUsed = false;
        string message = null;
#pragma warning disable SYSLIB0014
        // The callback is process-wide and accepts a certificate only when its hash equals the
        // trusted PEM's thumbprint; the same comparison records that the handshake used that
        // certificate. SYSLIB0014 is the obsolete warning for ServicePointManager.
        ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) => tlsUsed = cert.GetCertHashString() == trusted.Thumbprint;
        try
        {
            Assert.Equal("Success", Workspace.Closing(ws.Run(settings, "a.csv"), "a.csv"));
            // The e-mail goes out once the file's rows are logged.
            for (int i = 0; i < 100 && message == null; i++, Thread.Sleep(100))
            {
                // Polls up to 100 times, 100 ms apart (about 10 seconds), for the one message in
                // maildir/new whose decoded Subject matches; SingleOrDefault throws if two match.
                message = Directory.GetFiles(Path.Combine(Workspace.ServersRoot, "maildir", "new")).Select(File.ReadAllText)
                    .SingleOrDefault(m => DecodeHeader(m, "Subject") == $"Fichier {flowName} traité avec succès");
            }
        }
        finally
        {
            // Reset in finally so the callback does not outlive this test in the process.
            ServicePointManager.ServerCertificateValidationCallback = null;
        }
#pragma warning restore SYSLIB0014

        // tlsUsed shows the SMTP connection presented the server's certificate, so the message did
        // not go out in clear.
        Assert.True(tlsUsed);
        Assert.NotNull(message);
        Assert.Equal("velranor@localhost", DecodeHeader(message, "From"));
        Assert.Equal("exploitation@localhost", DecodeHeader(message, "To"));
    }

    // Reads one header of a stored message, decoding its RFC 2047 encoded words.
    private static string DecodeHeader(string message, string name)
    {
        // Captures the header value together with its folded continuation lines, which start with
        // a space or a tab.
        var value = Regex.Match(message, $@"^{name}: (.*(?:\r?\n[ \t].*)*)", RegexOptions.Multiline).Groups[1].Value;
        // Whitespace between two adjacent encoded words is dropped, as RFC 2047 requires, so split
        // parts join without a stray space.
        value = Regex.Replace(value, @"\?=\s+=\?", "?==?");
        // Each B word is decoded from base64 in its named charset, so =?UTF-8?B?RmljaGllcg==?=
        // gives Fichier.
        return Regex.Replace(value, @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", m => m.Groups[2].Value.ToUpper() == "B"
            ? Encoding.GetEncoding(m.Groups[1].Value).GetString(Convert.FromBase64String(m.Groups[3].Value))
            : m.Groups[3].Value).Trim();
    }

    [Fact]
    public void HttpTargetPostsTheFileAsMultipartAndLogsTheAnswer()
    {
        using var ws = new Workspace();
        File.WriteAllText(Path.Combine(ws.Dir("in"), "export.csv"), "id;montant\n1;10,5\n");
        var settings = ws.NewSettings(new Flow
        {
            Name = "http",
            Source = new DiskStorageLocation { SourceFolder = ws.Dir("in"), FileExtension = ".csv", ProcessedFolder = ws.Dir("t"), LocalBackupFolder = ws.Dir("s") },
            StreamProcessor = new BasicFileProcessor(),
            Target = new HttpStorageLocation { ProfileName = "recepteur", TargetFolder = $"/depot/{Run}", System = "GESCO" },
        });
        // The server value carries scheme, host and port, so the profile's own port is 0.
        settings.ConnexionProfiles.Add(Profile("recepteur", 0, server: "http://127.0.0.1:8421"));

        var rows = ws.Run(settings, "export.csv");

        Assert.Equal("Success", Workspace.Closing(rows, "export.csv"));
        // The receiving server's JSON answer is logged as the file's message; size 18 is the byte
        // count of the 18 ASCII characters sent.
        var answer = JObject.Parse(rows.Single(r => r.FileName == "export.csv" && r.Message.StartsWith("{")).Message);
        Assert.Equal("GESCO", (string)answer["system"]);
        Assert.Equal("velranor", (string)answer["user"]);
        Assert.Equal(18, (int)answer["size"]);
        // The server stores the file under depot/{Run} with the name it returns in its answer.
        var stored = Path.Combine(Workspace.ServersRoot, "http", "depot", Run, (string)answer["fileName"]);
        Assert.Equal("id;montant\n1;10,5\n", File.ReadAllText(stored));
    }

    [Fact]
    public void FlowWhoseProfileIsUnknownLogsStartWatchingKO()
    {
        using var ws = new Workspace();
        var settings = ws.NewSettings(new Flow
        {
            Name = "sans-profil",
            Source = new FtpStorageLocation { ProfileName = "absent", FileExtension = ".csv", SourceFolder = "/in", InspectionInterval = 1 },
            StreamProcessor = new BasicFileProcessor(),
            Target = new DiskStorageLocation { TargetFolder = ws.Dir("out") },
        });
        // The only profile is ftp, so the source's profile absent cannot be found.
        settings.ConnexionProfiles.Add(Profile("ftp", 2121));

        // This Run overload takes a condition on the logged rows instead of file names, here the
        // presence of a Start Watching row.
        var rows = ws.Run(settings, r => r.Any(l => l.FileName == "Start Watching"));

        var row = rows.Single(l => l.FileName == "Start Watching");
        // The failure is expected on the Start Watching row, carrying the flow name, the KO
        // message and the Error level.
        Assert.Equal(("sans-profil", "KO : can't find profile name", (int)LogEntry.LogLevel.Error), (row.FlowName, row.Message, row.ErrorCode));
    }
}
