/*
 * Stores processing logs, orders and CC records in the SQLite file named by dbFile, and opens a
 * new connection for every operation. Before touching data, most methods call InitializeDatabase.
 * It turns on WAL journaling, applies any DatabaseMigrations steps newer than the file's
 * user_version, and then has EnsureSchema add whatever tables and columns DatabaseSchema lists but
 * the file lacks. Each method catches its database errors and prints them to the console, so
 * callers get an empty string, null, or an empty or partial list rather than an exception. GetCCs
 * caches CC rows in ccDict and findCC resolves them from there; a successful AddOrUpdateCC clears
 * that cache so the next lookup reloads the table.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace VelraNor;

public class DatabaseManager
{
    /// <summary>
    /// Cache of every CCs row keyed by CCId, filled by GetCCs. A null value means it has not been
    /// loaded yet or AddOrUpdateCC has cleared it, and findCC reloads it on demand.
    /// </summary>
    private Dictionary<string, TelratroCC> ccDict;


    public DatabaseManager()
    {

    }

    /// <summary>
    /// Path placed into every connection string, so it must be set before the first call.
    /// System.Data.SQLite creates a missing file on first open, and InitializeDatabase then builds
    /// its tables.
    /// </summary>
    public string dbFile { get; set; }

    public delegate void LogAdded(object sender, EventArgs args);

    /// <summary>
    /// Raised by LogProcessedFile once a log row has been inserted; the event arguments passed are
    /// null.
    /// </summary>
    public event LogAdded logAdded;

    /// <summary>
    /// Writes one Logs row: TimeStamp goes to ProcessedTime and Level goes to the ErrorCode column,
    /// which the schema declares TINYINT NOT NULL.
    /// </summary>
    public void LogProcessedFile(string flowName, string fileName, LogEntry logEntry)
    {
        InitializeDatabase();

        try
        {
            using (var connection = new SQLiteConnection($"Data Source={dbFile};Version=3;"))
            {
                connection.Open();

                // SQLite matches column names without regard to case, so errorCode here refers to
                // the ErrorCode column.
                using (var cmd = new SQLiteCommand("INSERT INTO Logs (FlowName, FileName, ProcessedTime, errorCode, Message) VALUES (@FlowName, @FileName, @ProcessedTime, @ErrorCode, @Message)", connection))
                {
                    cmd.Parameters.AddWithValue("@FlowName", flowName);
                    cmd.Parameters.AddWithValue("@FileName", fileName);
                    cmd.Parameters.AddWithValue("@ProcessedTime", logEntry.TimeStamp);
                    cmd.Parameters.AddWithValue("@ErrorCode", logEntry.Level);
                    cmd.Parameters.AddWithValue("@Message", logEntry.Message);
                    cmd.ExecuteNonQuery();
                }
            }
            // Reached only when the insert did not throw. A handler that throws lands in the catch
            // below and is printed like a database error.
            if (logAdded != null)
            {
                logAdded(this,null);
            }

        }
        catch (Exception ex)
        {
            Console.WriteLine("Erreur lors de l'ajout du log en DB : " + ex.Message);
        }
    }

    /// <summary>
    /// Upserts an order in two steps: GetOrder decides whether a row exists, then a separate
    /// connection runs either an INSERT or an UPDATE of ProcessedTime and Detail. An update leaves
    /// the PDF and XML columns as they are, and an insert leaves them NULL.
    /// </summary>
    public void AddOrUpdateOrder(string orderID, DateTime processedTime, string detail)
    {
        InitializeDatabase();

        try
        {
            // GetOrder returns "" both for a missing row and after a read error, so only a
            // non-empty Detail sends the call to the UPDATE branch.
            if (GetOrder(orderID) == "")
            {
                using (var connection = new SQLiteConnection($"Data Source={dbFile};Version=3;"))
                {
                    connection.Open();

                    using (var cmd = new SQLiteCommand("INSERT INTO Orders (OrderID, ProcessedTime, Detail) VALUES (@OrderID, @ProcessedTime, @Detail)", connection))
                    {
                        cmd.Parameters.AddWithValue("@OrderID", orderID);
                        cmd.Parameters.AddWithValue("@ProcessedTime", processedTime);
                        cmd.Parameters.AddWithValue("@Detail", detail);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            else
            {
                using (var connection = new SQLiteConnection($"Data Source={dbFile};Version=3;"))
                {
                    connection.Open();

                    using (var cmd = new SQLiteCommand("UPDATE Orders SET ProcessedTime=@ProcessedTime, Detail=@Detail WHERE OrderID=@OrderID", connection))
                    {
                        cmd.Parameters.AddWithValue("@OrderID", orderID);
                        cmd.Parameters.AddWithValue("@ProcessedTime", processedTime);
                        cmd.Parameters.AddWithValue("@Detail", detail);
                        cmd.ExecuteNonQuery();
                    }
                }
            }

        }
        catch (Exception ex)
        {
            Console.WriteLine("Erreur lors de l'ajout du log en DB : " + ex.Message);
        }
    }

    /// <summary>
    /// Only updates an existing order. An unknown orderID matches no row and the call changes
    /// nothing without reporting it, so AddOrUpdateOrder must have created the row first for the
    /// PDF data to be kept.
    /// </summary>
    public void UpdateOrderWithPDFInfo(string orderID, DateTime processedTime, string uploadedFile)
    {
        InitializeDatabase();
        try
        {
            using (var connection = new SQLiteConnection($"Data Source={dbFile};Version=3;"))
            {
                connection.Open();

                using (var cmd = new SQLiteCommand("UPDATE Orders SET PDFUploadedTime=@PDFUploadedTime, PDFUploadedFile=@PDFUploadedFile WHERE OrderID=@OrderID", connection))
                {
                    cmd.Parameters.AddWithValue("@OrderID", orderID);
                    cmd.Parameters.AddWithValue("@PDFUploadedTime", processedTime);
                    cmd.Parameters.AddWithValue("@PDFUploadedFile", uploadedFile);
                    cmd.ExecuteNonQuery();
                }
            }

        }
        catch (Exception ex)
        {
            Console.WriteLine("Erreur lors de l'ajout du log en DB : " + ex.Message);
        }
    }

    /// <summary>
    /// Follows the same rule as UpdateOrderWithPDFInfo: only XMLContent is written, and only on a
    /// row that already exists.
    /// </summary>
    public void UpdateOrderWithXMLInfo(string orderID, string xmlContent)
    {
        InitializeDatabase();
        try
        {
            using (var connection = new SQLiteConnection($"Data Source={dbFile};Version=3;"))
            {
                connection.Open();

                using (var cmd = new SQLiteCommand("UPDATE Orders SET XMLContent=@XMLContent WHERE OrderID=@OrderID", connection))
                {
                    cmd.Parameters.AddWithValue("@OrderID", orderID);
                    cmd.Parameters.AddWithValue("@XMLContent", xmlContent);
                    cmd.ExecuteNonQuery();
                }
            }

        }
        catch (Exception ex)
        {
            Console.WriteLine("Erreur lors de l'ajout du log en DB : " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the Detail text of the order, or "" when no row matches or the query fails. The
    /// UNIQUE(OrderID) constraint allows at most one matching row, so reading the first row is
    /// enough.
    /// </summary>
    public string GetOrder(string orderID)
    {
        InitializeDatabase();
        try
        {
            using (var connection = new SQLiteConnection($"Data Source={dbFile};Version=3;"))
            {
                connection.Open();
                using (var cmd = new SQLiteCommand("SELECT * FROM Orders WHERE OrderID=@OrderID", connection))
                {
                    cmd.Parameters.AddWithValue("@OrderID", orderID);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return reader["Detail"].ToString();
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Erreur lors de l'ajout du log en DB : " + ex.Message);
        }
        return "";
    }

    /// <summary>
    /// Maps the current reader row to a TelratroCC. ToString on a SQL NULL (DBNull) yields "", so
    /// optional columns such as NewId come back as empty strings rather than null.
    /// </summary>
    private TelratroCC ReadCC(SQLiteDataReader oReader)
    {
        return new TelratroCC
        {
            Id = oReader["CCId"].ToString(),
            Label = oReader["Label"].ToString(),
            Description = oReader["Description"].ToString(),
            TVACode = oReader["TVACode"].ToString(),
            Status = oReader["Status"].ToString(),
            NewId = oReader["NewId"].ToString()

        };
    }

    /// <summary>
    /// Loads the whole CCs table on the first call; later calls return the same dictionary without
    /// touching the database. CCId is the table's primary key, so Add never meets a duplicate key.
    /// Returns null when the query fails.
    /// </summary>
    public Dictionary<string, TelratroCC> GetCCs()
    {
        if (ccDict == null)
        {
            InitializeDatabase();
            try
            {
                using (var connection = new SQLiteConnection($"Data Source={dbFile};Version=3;"))
                {
                    connection.Open();
                    using (var cmd = new SQLiteCommand("SELECT * FROM CCs", connection))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            ccDict = new Dictionary<string, TelratroCC>();
                            while (reader.Read())
                            {
                                TelratroCC oCC = ReadCC(reader);
                                ccDict.Add(oCC.Id, oCC);
                            }
                            return ccDict;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erreur lors de l'ajout du log en DB : " + ex.Message);
            }

            return null;
        }
        else
            return ccDict;

    }

    /// <summary>
    /// Reads one CC straight from the database, bypassing ccDict, so it sees rows written since the
    /// cache was filled. Returns null when no row matches or on error.
    /// </summary>
    public TelratroCC GetCC(string ccID)
    {
        InitializeDatabase();
        try
        {
            using (var connection = new SQLiteConnection($"Data Source={dbFile};Version=3;"))
            {
                connection.Open();
                using (var cmd = new SQLiteCommand("SELECT * FROM CCs WHERE CCId=@CCId", connection))
                {
                    cmd.Parameters.AddWithValue("@CCId", ccID);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return ReadCC(reader);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Erreur lors de l'ajout du log en DB : " + ex.Message);
        }
        return null;

    }


    /// <summary>
    /// Resolves free-form CC text to a record through the cache, recursing as needed. An exact CCId
    /// hit follows NewId redirects until it reaches a record with a blank NewId. Otherwise, text
    /// containing a hyphen is split, and its first part, when longer than two characters, is tried
    /// before the second. Text without a hyphen is matched against trimmed labels, then retried
    /// with its spaces removed. Returns null when nothing matches.
    /// </summary>
    public TelratroCC findCC(string ccId)
    {
        // The second null test covers the case where GetCCs fails and leaves the cache unloaded.
        if (ccDict == null)
        {
            GetCCs();
        }
        if (ccDict == null)
            return null;

        TelratroCC oCC = null;
        if (ccDict.ContainsKey(ccId))
        {
            oCC = ccDict[ccId];
            // A non-blank NewId replaces this entry. For example, key "A100" with NewId "B200"
            // returns whatever findCC("B200") resolves to.
            if (oCC.NewId.Trim() != "")
            {
                return (findCC(oCC.NewId.Trim()));
            }
        }
        else
        {
            // Only the first two pieces are used. "ABC-12-X" tries "ABC", then "12". For "AB-12"
            // the first piece has only two characters, so neither piece is tried and null comes
            // back.
            string[] array = ccId.Split("-");
            if (array.Length > 1)
            {
                if (array[0].Trim().Length > 2)
                {
                    oCC = findCC(array[0].Trim());
                    if (oCC != null)
                        return oCC;
                    else
                        return findCC(array[1].Trim());
                }
            }
            else
            {
                // The key lookup above used the untrimmed text, while label matching compares
                // trimmed values on both sides. The first matching label found while enumerating
                // the values wins.
                string strCCValue = ccId.Trim();
                foreach (TelratroCC oOneCC in ccDict.Values)
                {
                    if (oOneCC.Label.Trim() == strCCValue)
                        return oOneCC;
                }

                // Recurses only when spaces were actually removed, which ends the recursion: "12
                // 34" is retried as "1234", and "1234" has nothing left to remove.
                if (strCCValue.Replace(" ", "") != strCCValue)
                    return findCC(strCCValue.Replace(" ", ""));
            }
        }
        return oCC;
    }

    /// <summary>
    /// Inserts or updates one CC, keyed by the trimmed Id. Description, TVACode and Status are
    /// written only when they are non-null: an insert leaves such a column out, so it stays NULL,
    /// and an update keeps the stored value. ProcessedTime and Label are written every time, and
    /// this method never writes NewId.
    /// </summary>
    public void AddOrUpdateCC(TelratroCC cc, DateTime processedTime)
    {
        InitializeDatabase();

        try
        {
            // GetCC reads the database, not ccDict, so this existence test also sees rows added
            // since the cache was loaded.
            if (GetCC(cc.Id.Trim()) == null)
            {
                using (var connection = new SQLiteConnection($"Data Source={dbFile};Version=3;"))
                {
                    connection.Open();

                    // The column list and the VALUES list are built from the same three null
                    // tests, so they stay aligned. With only Status set, the statement becomes
                    // INSERT INTO CCs (CCId, ProcessedTime, Label , Status) VALUES (@CCId,
                    // @ProcessedTime, @Label, @Status).
                    using (var cmd = new SQLiteCommand("INSERT INTO CCs (CCId, ProcessedTime, Label " +
                        (cc.Description != null ? ", Description" : "") +
                        (cc.TVACode != null ? ", TVACode" : "") +
                        (cc.Status != null ? ", Status" : "") +
                        ") VALUES (@CCId, @ProcessedTime, @Label" +
                        (cc.Description != null ? ", @Description" : "") +
                        (cc.TVACode != null ? ", @TVACode" : "") +
                        (cc.Status != null ? ", @Status" : "") +
                        ")", connection))
                    {
                        cmd.Parameters.AddWithValue("@CCId", cc.Id.Trim());
                        cmd.Parameters.AddWithValue("@ProcessedTime", processedTime);
                        cmd.Parameters.AddWithValue("@Label", cc.Label.Trim());
                        if (cc.Description != null)
                            cmd.Parameters.AddWithValue("@Description", cc.Description);
                        if (cc.TVACode != null)
                            cmd.Parameters.AddWithValue("@TVACode", cc.TVACode);
                        if (cc.Status != null)
                            cmd.Parameters.AddWithValue("@Status", cc.Status);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            else
            {
                using (var connection = new SQLiteConnection($"Data Source={dbFile};Version=3;"))
                {
                    connection.Open();

                    // Optional columns left out of the SET list keep their stored values. A
                    // parameter is added only for each column that appears in the statement.
                    using (var cmd = new SQLiteCommand("UPDATE CCs SET ProcessedTime=@ProcessedTime, Label=@Label" +
                        (cc.Description != null ? ", Description=@Description" : "") +
                        (cc.TVACode != null ? ", TVACode=@TVACode" : "") +
                        (cc.Status != null ? ", Status=@Status" : "") +
                        " WHERE CCId=@CCId", connection))
                    {
                        cmd.Parameters.AddWithValue("@CCId", cc.Id.Trim());
                        cmd.Parameters.AddWithValue("@ProcessedTime", processedTime);
                        cmd.Parameters.AddWithValue("@Label", cc.Label);
                        if (cc.Description != null)
                            cmd.Parameters.AddWithValue("@Description", cc.Description);
                        if (cc.TVACode != null)
                            cmd.Parameters.AddWithValue("@TVACode", cc.TVACode);
                        if (cc.Status != null)
                            cmd.Parameters.AddWithValue("@Status", cc.Status);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            // findCC relit la table au prochain appel
            ccDict = null;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Erreur lors de l'ajout du log en DB : " + ex.Message);
        }
    }



    /// <summary>
    /// Runs at the start of most operations, so it has to be repeatable. Migrations above the
    /// stored user_version run only once, and EnsureSchema only adds what is missing. Failures are
    /// printed and swallowed, so the caller's own query then runs against whatever schema exists.
    /// </summary>
    public void InitializeDatabase()
    {
        try
        {
            using (var connection = new SQLiteConnection($"Data Source={dbFile};Version=3;"))
            {
                connection.Open();

                // Enable WAL mode.
                using (var cmdWAL = new SQLiteCommand("PRAGMA journal_mode=WAL;", connection))
                {
                    cmdWAL.ExecuteNonQuery();
                }

                // Run versioned migrations, then make sure every table/column is present
                // (covers fresh DBs, upgrades, and existing DBs that predate versioning).
                RunPendingMigrations(connection);
                EnsureSchema(connection);

            }


        }
        catch (Exception ex)
        {
            Console.WriteLine("Erreur l'initialisation DB : " + ex.Message);
        }
    }

    // Applies the DatabaseMigrations list in order, tracking progress in PRAGMA user_version.
    private static void RunPendingMigrations(SQLiteConnection connection)
    {
        // A new file reports user_version 0. The loop runs from Steps[currentVersion] onward: with
        // user_version 2 and four steps, Steps[2] and Steps[3] run and the version ends at 4.
        // While Steps is empty, no step runs.
        int currentVersion;
        using (var versionCmd = new SQLiteCommand("PRAGMA user_version;", connection))
        {
            currentVersion = Convert.ToInt32(versionCmd.ExecuteScalar());
        }

        // PRAGMA statements don't take parameters, so the version is interpolated as a
        // plain integer (never user data — purely internal).
        for (int version = currentVersion + 1; version <= DatabaseMigrations.Steps.Length; version++)
        {
            // Each step commits together with its user_version bump. If a step throws, the
            // transaction is disposed without Commit and rolls back, and the version stays at the
            // last completed step. The exception then reaches InitializeDatabase, which skips
            // EnsureSchema.
            using (var transaction = connection.BeginTransaction())
            {
                using (var migrationCmd = new SQLiteCommand(DatabaseMigrations.Steps[version - 1], connection, transaction))
                {
                    migrationCmd.ExecuteNonQuery();
                }
                using (var setVersionCmd = new SQLiteCommand($"PRAGMA user_version = {version};", connection, transaction))
                {
                    setVersionCmd.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }
    }

    // Source of truth for the schema: creates only missing tables and appends only missing columns.
    private static void EnsureSchema(SQLiteConnection connection)
    {
        // A missing table is created whole from CreateTableSql and its column checks are skipped,
        // since that statement already holds every column. An existing table gets only the columns
        // it lacks, in list order.
        foreach (TableDefinition table in DatabaseSchema.Tables)
        {
            if (!TableExists(connection, table.Name))
            {
                using (var createCmd = new SQLiteCommand(table.CreateTableSql, connection))
                {
                    createCmd.ExecuteNonQuery();
                }
                Console.WriteLine($"[Schéma DB] Table '{table.Name}' créée.");
                continue;
            }

            HashSet<string> existingColumns = GetColumnNames(connection, table.Name);
            foreach (ColumnDefinition column in table.Columns)
            {
                if (existingColumns.Contains(column.Name))
                    continue;

                // Table, column and type names come from DatabaseSchema and are written straight
                // into the SQL text. A NOT NULL column gets a DEFAULT because SQLite refuses to
                // add a NOT NULL column without a non-null default. DefaultLiteral must therefore
                // be SQL text, such as "''" or "0".
                string alterSql = $"ALTER TABLE {table.Name} ADD COLUMN {column.Name} {column.Type}";
                if (column.NotNull)
                {
                    alterSql += " NOT NULL DEFAULT " + column.DefaultLiteral;
                }

                using (var alterCmd = new SQLiteCommand(alterSql, connection))
                {
                    alterCmd.ExecuteNonQuery();
                }
                Console.WriteLine($"[Schéma DB] Colonne '{table.Name}.{column.Name}' ajoutée.");
            }
        }
    }

    /// <summary>
    /// ExecuteScalar returns null when the sqlite_master query yields no row, so a non-null result
    /// means the table is present.
    /// </summary>
    private static bool TableExists(SQLiteConnection connection, string tableName)
    {
        using (var cmd = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name=@name;", connection))
        {
            cmd.Parameters.AddWithValue("@name", tableName);
            return cmd.ExecuteScalar() != null;
        }
    }

    private static HashSet<string> GetColumnNames(SQLiteConnection connection, string tableName)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = new SQLiteCommand($"PRAGMA table_info({tableName});", connection))
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                names.Add(reader["name"].ToString());
            }
        }
        return names;
    }

    // Lit les dernières lignes de Logs pour l'affichage UI (transverse, pas lié à un flux).
    public List<LogRow> GetRecentLogs(int limit = 100)
    {
        InitializeDatabase();
        // Rows are returned newest first, at most limit of them. On a read error the rows gathered
        // so far are returned instead of an exception.
        var records = new List<LogRow>();
        try
        {
            using (var connection = new SQLiteConnection($"Data Source={dbFile};Version=3;"))
            {
                connection.Open();
                using (var cmd = new SQLiteCommand(
                    "SELECT FlowName, FileName, ProcessedTime, ErrorCode, Message FROM Logs " +
                    "ORDER BY ProcessedTime DESC LIMIT @limit", connection))
                {
                    cmd.Parameters.AddWithValue("@limit", limit);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Convert.ToDateTime and Convert.ToInt32 rely on these columns being
                            // NOT NULL in the schema. A value that cannot be converted ends the
                            // loop through the catch below.
                            records.Add(new LogRow
                            {
                                FlowName = reader["FlowName"].ToString(),
                                FileName = reader["FileName"].ToString(),
                                ProcessedTime = Convert.ToDateTime(reader["ProcessedTime"]),
                                ErrorCode = Convert.ToInt32(reader["ErrorCode"]),
                                Message = reader["Message"].ToString(),
                            });
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Erreur lors de la lecture des logs : " + ex.Message);
        }
        return records;
    }

}
