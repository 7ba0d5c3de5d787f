/*
 * Checks two DatabaseManager behaviours against a real SQLite file in a Workspace: that an Orders
 * table created without the XMLContent column still takes XML and log rows and keeps its data, and
 * how findCC resolves a cost-centre text. Execute writes setup rows straight through its own
 * connection, so the manager sees a database it did not create. Each check reads back through a
 * fresh connection or a second manager.
 */
using System.Data.SQLite;
using Xunit;

namespace VelraNor.Tests;

public class DatabaseManagerTests
{
    /// <summary>
    /// Runs one SQL statement with named parameters on its own connection, which is closed when the
    /// method returns, so setup needs no DatabaseManager.
    /// </summary>
    private static void Execute(string dbFile, string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = new SQLiteConnection($"Data Source={dbFile};Version=3;");
        connection.Open();
        using var cmd = new SQLiteCommand(sql, connection);
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value);
        cmd.ExecuteNonQuery();
    }

    [Fact]
    public void OlderDatabaseWithoutXmlColumnIsUpgradedAndKeepsItsRows()
    {
        using var ws = new Workspace();
        // Orders is built here without an XMLContent column, so UpdateOrderWithXMLInfo below can
        // only pass if the manager adds that column while keeping the C1 row.
        Execute(ws.DbFile, "CREATE TABLE Orders (Id INTEGER PRIMARY KEY AUTOINCREMENT, OrderID TEXT NOT NULL, ProcessedTime DATETIME NOT NULL, Detail TEXT NOT NULL, PDFUploadedTime DATETIME, PDFUploadedFile TEXT, CONSTRAINT Unique_OrderID UNIQUE(OrderID))");
        Execute(ws.DbFile, "INSERT INTO Orders (OrderID, ProcessedTime, Detail) VALUES (@id, @time, @detail)", ("@id", "C1"), ("@time", DateTime.Now), ("@detail", "{\"a\":\"1\"}"));

        var dbm = new DatabaseManager { dbFile = ws.DbFile };
        dbm.UpdateOrderWithXMLInfo("C1", "<xml/>");
        dbm.LogProcessedFile("flux", "f.txt", new LogEntry("OK", LogEntry.LogLevel.Warning));

        using var connection = new SQLiteConnection($"Data Source={ws.DbFile};Version=3;");
        connection.Open();
        using var cmd = new SQLiteCommand("SELECT Detail, XMLContent FROM Orders WHERE OrderID='C1'", connection);
        using var reader = cmd.ExecuteReader();
        Assert.True(reader.Read());
        Assert.Equal("{\"a\":\"1\"}", reader["Detail"]);
        Assert.Equal("<xml/>", reader["XMLContent"]);
        // Exactly one log row is expected, and its ErrorCode is the numeric value of the LogLevel
        // given to LogEntry.
        var log = Assert.Single(dbm.GetRecentLogs(10));
        Assert.Equal((int)LogEntry.LogLevel.Warning, log.ErrorCode);
    }

    [Fact]
    public void FindCCFollowsNewIdSplitsDashFormsMatchesLabelsAndRemovesSpaces()
    {
        using var ws = new Workspace();
        var dbm = new DatabaseManager { dbFile = ws.DbFile };
        dbm.AddOrUpdateCC(new TelratroCC { Id = "OLD1", Label = "Ancien", TVACode = "20" }, DateTime.Now);
        dbm.AddOrUpdateCC(new TelratroCC { Id = "NEW1", Label = "Nouveau centre", TVACode = "10" }, DateTime.Now);
        dbm.AddOrUpdateCC(new TelratroCC { Id = "AB12", Label = "Atelier", TVACode = "5,5" }, DateTime.Now);
        // NewId is stored with surrounding spaces straight in SQL, so the lookup of OLD1 has to
        // trim it to reach NEW1.
        Execute(ws.DbFile, "UPDATE CCs SET NewId=@newId WHERE CCId=@id", ("@newId", " NEW1 "), ("@id", "OLD1"));

        // The lookups run on a second manager over the same file, so they depend on the stored
        // rows rather than on the instance that added them.
        var lookup = new DatabaseManager { dbFile = ws.DbFile };
        Assert.Equal("NEW1", lookup.findCC("OLD1").Id);
        // With a dash, the left part is expected to match as an id (AB12) and the right part as a
        // label (Nouveau centre gives NEW1), but the right part is not tried as an id, so AB -
        // AB12 gives null.
        Assert.Equal("AB12", lookup.findCC("AB12 - Atelier").Id);
        Assert.Equal("NEW1", lookup.findCC("XYZ - Nouveau centre").Id);
        Assert.Null(lookup.findCC("AB - AB12"));
        // A label with surrounding spaces still matches, and AB 12 matches AB12 once its inner
        // space is dropped.
        Assert.Equal("AB12", lookup.findCC(" Atelier ").Id);
        Assert.Equal("AB12", lookup.findCC("AB 12").Id);
        Assert.Null(lookup.findCC("Inconnu"));
    }
}
