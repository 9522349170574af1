using QuabeNix.Data.SQLite;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// The SQLite settings of the monitor database: the file of the schema
    /// </summary>
    public class TargetDatabaseConfig : ISqliteDatabaseConfig
    {
        public TargetDatabaseConfig(Schema schema)
        {
            FileName = schema.FileName;
        }

        public string FileName { get; }
    }
}
