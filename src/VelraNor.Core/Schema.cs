/*
 * Each table is described twice: as a complete CREATE TABLE statement, and as the list of columns
 * that may be appended to an older copy of that table. EnsureSchema uses the statement only when
 * the table is missing; otherwise it compares the column list by name. The Id and CCId key columns
 * and the UNIQUE constraint appear only in the CREATE text, because SQLite cannot add a key column
 * or a constraint through ALTER TABLE ADD COLUMN.
 */
namespace VelraNor;

// Source of truth for the database schema used by DatabaseManager.
// Missing tables are created and missing columns are appended on every database initialization, so
// existing dbs pick up new tables/columns that fit the latest schema without manual SQL.
internal static class DatabaseSchema
{
    // Column lists mirror the CREATE TABLE statements so migrated databases end up
    // identical to freshly created ones.
    public static readonly TableDefinition[] Tables = new TableDefinition[]
    {
        new TableDefinition(
            "Logs",
            @"
                    CREATE TABLE Logs (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        FlowName TEXT NOT NULL,
                        FileName TEXT NOT NULL,
                        ProcessedTime DATETIME NOT NULL,
                        ErrorCode TINYINT NOT NULL,
                        Message TEXT NOT NULL
                    )",
            new ColumnDefinition("FlowName", "TEXT", notNull: true, defaultLiteral: "''"),
            new ColumnDefinition("FileName", "TEXT", notNull: true, defaultLiteral: "''"),
            new ColumnDefinition("ProcessedTime", "DATETIME", notNull: true, defaultLiteral: "'1970-01-01'"),
            new ColumnDefinition("ErrorCode", "TINYINT", notNull: true, defaultLiteral: "0"),
            new ColumnDefinition("Message", "TEXT", notNull: true, defaultLiteral: "''")
        ),

        new TableDefinition(
            "Orders",
            @"
                    CREATE TABLE Orders (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        OrderID TEXT NOT NULL,
                        ProcessedTime DATETIME NOT NULL,
                        Detail TEXT NOT NULL,
                        PDFUploadedTime DATETIME,
                        PDFUploadedFile TEXT,
                        XMLContent TEXT,
                        CONSTRAINT Unique_OrderID UNIQUE(OrderID)
                    )",
            new ColumnDefinition("OrderID", "TEXT", notNull: true, defaultLiteral: "''"),
            new ColumnDefinition("ProcessedTime", "DATETIME", notNull: true, defaultLiteral: "'1970-01-01'"),
            new ColumnDefinition("Detail", "TEXT", notNull: true, defaultLiteral: "''"),
            new ColumnDefinition("PDFUploadedTime", "DATETIME"),
            new ColumnDefinition("PDFUploadedFile", "TEXT"),
            new ColumnDefinition("XMLContent", "TEXT")
        ),

        new TableDefinition(
            "CCs",
            @"
                    CREATE TABLE CCs (
                        CCId TEXT PRIMARY KEY,
                        ProcessedTime DATETIME NOT NULL,
                        Label TEXT NOT NULL,
                        Description TEXT,
                        NewId TEXT,
                        TVACode TEXT,
                        Status TEXT
                    )",
            new ColumnDefinition("ProcessedTime", "DATETIME", notNull: true, defaultLiteral: "'1970-01-01'"),
            new ColumnDefinition("Label", "TEXT", notNull: true, defaultLiteral: "''"),
            new ColumnDefinition("Description", "TEXT"),
            new ColumnDefinition("NewId", "TEXT"),
            new ColumnDefinition("TVACode", "TEXT"),
            new ColumnDefinition("Status", "TEXT")
        ),
    };
}

/// <summary>
/// Pairs a table name, its full creation SQL and the columns to check on existing tables. All three
/// values are fixed by the constructor and cannot change afterwards.
/// </summary>
internal class TableDefinition
{
    /// <summary>
    /// The params array lets the schema list columns inline. Its order is the order in which
    /// EnsureSchema appends missing columns.
    /// </summary>
    public TableDefinition(string name, string createTableSql, params ColumnDefinition[] columns)
    {
        Name = name;
        CreateTableSql = createTableSql;
        Columns = columns;
    }

    public string Name { get; }
    public string CreateTableSql { get; }
    public ColumnDefinition[] Columns { get; }
}

/// <summary>
/// Describes one column that EnsureSchema may append with ALTER TABLE ADD COLUMN.
/// </summary>
internal class ColumnDefinition
{
    /// <summary>
    /// NotNull defaults to false and DefaultLiteral to null. A NOT NULL column needs a
    /// DefaultLiteral, because EnsureSchema places it right after DEFAULT and a null would leave
    /// that clause empty. DefaultLiteral is raw SQL, so text values carry their own quotes, as in
    /// "''".
    /// </summary>
    public ColumnDefinition(string name, string type, bool notNull = false, string defaultLiteral = null)
    {
        Name = name;
        Type = type;
        NotNull = notNull;
        DefaultLiteral = defaultLiteral;
    }

    public string Name { get; }
    public string Type { get; }
    public bool NotNull { get; }
    public string DefaultLiteral { get; }
}
