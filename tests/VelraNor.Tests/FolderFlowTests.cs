/*
 * Runs one disk-to-disk flow with BasicFileProcessor and checks that a binary PDF arrives
 * unchanged in the target, in the processed folder and in a time-stamped backup, while a file of
 * another extension stays in the source.
 */
using Xunit;

namespace VelraNor.Tests;

public class FolderFlowTests
{
    [Fact]
    public void PassThroughFlowCopiesTheFileUnchangedAndKeepsProcessedAndBackupCopies()
    {
        using var ws = new Workspace();
        var pdf = new byte[4096];
        // A fixed seed gives the same bytes on every run, and arbitrary bytes would expose any
        // text decoding of the copy.
        new Random(7).NextBytes(pdf);
        File.WriteAllBytes(Path.Combine(ws.Dir("in"), "facture.pdf"), pdf);
        File.WriteAllText(Path.Combine(ws.Dir("in"), "ignore.txt"), "autre extension");

        // The extension filter is written as .PDF while the file is facture.pdf, so the match is
        // expected to ignore case.
        var rows = ws.Run(ws.NewSettings(new Flow
        {
            Name = "copie",
            Source = new DiskStorageLocation { SourceFolder = ws.Dir("in"), FileExtension = ".PDF", ProcessedFolder = Path.Combine(ws.Root, "traites"), LocalBackupFolder = Path.Combine(ws.Root, "sauvegarde") },
            StreamProcessor = new BasicFileProcessor(),
            Target = new DiskStorageLocation { TargetFolder = Path.Combine(ws.Root, "out") },
        }), "facture.pdf");

        Assert.Equal("Success", Workspace.Closing(rows, "facture.pdf"));
        Assert.Equal(pdf, File.ReadAllBytes(Path.Combine(ws.Root, "out", "facture.pdf")));
        Assert.Equal(pdf, File.ReadAllBytes(Path.Combine(ws.Root, "traites", "facture.pdf")));
        var backup = Assert.Single(Directory.GetFiles(Path.Combine(ws.Root, "sauvegarde")));
        // The backup name is the file name prefixed with a year-month-day-hour-minute-second
        // stamp.
        Assert.Matches(@"^\d{4}-\d{2}-\d{2}-\d{2}-\d{2}-\d{2}-facture\.pdf$", Path.GetFileName(backup));
        Assert.Equal(pdf, File.ReadAllBytes(backup));
        // Only the matching file leaves the source folder; ignore.txt is untouched.
        Assert.Equal(new[] { "ignore.txt" }, Directory.GetFiles(ws.Dir("in")).Select(Path.GetFileName));
        Assert.Equal((int)LogEntry.LogLevel.Success, rows.Single(r => r.Message == "Success").ErrorCode);
        // Starting the watch logs its own OK row under the file name Start Watching.
        Assert.Contains(rows, r => r.FileName == "Start Watching" && r.Message == "OK");
    }
}
