namespace VelraNor;

// Versioned schema changes, applied in order by DatabaseManager.
// Each entry upgrades the schema by one version.
// Index 0 upgrades from version 0 to 1, index 1 upgrades from version 1 to 2, and so on.
internal static class DatabaseMigrations
{
    public static readonly string[] Steps = new string[]
    {
    };
}
