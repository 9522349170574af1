// Stands in for the maker's QuabeNix library: its database layer, handing the SQLite work on
// to Mono.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Mono.Data.Sqlite;
using QuabeNix.Data.SQLite;

namespace QuabeNix.Data
{
    public interface IDatabaseSchemaInfo
    {
        Version ApplicationVersion { get; }
    }

    /// <summary>
    /// Creates and updates a database's tables
    /// </summary>
    public interface IDatabaseSchema : IDatabaseSchemaInfo
    {
        void Initialize([CanBeNull] Version oldVersion);

        void PostInitialize([CanBeNull] Version oldVersion);
    }

    public abstract class DatabaseManager
    {
        public static DatabaseManager Current { get; private set; }

        public static void Initialize(IDatabaseSchema schema, ISqliteDatabaseConfig config)
        {
            Current = new SqliteDatabaseManager(schema, config);
        }
    }

    public sealed class SqliteDatabaseManager : DatabaseManager
    {
        private readonly IDatabaseSchema _schema;
        private readonly string _connectionString;

        internal SqliteDatabaseManager(IDatabaseSchema schema, ISqliteDatabaseConfig config)
        {
            _schema = schema;
            _connectionString = new SqliteConnectionStringBuilder { DataSource = config.FileName }.ConnectionString;
        }

        public SqliteDatabaseConnection Connect() => new SqliteDatabaseConnection(_connectionString);

        /// <summary>
        /// Runs the schema's Initialize and PostInitialize with the version that the database had,
        /// then records the application's
        /// </summary>
        public void UpdateSchema()
        {
            Version oldVersion;
            using (var con = Connect())
            {
                con.Schema.CreateTable("SchemaInfo", null, "Version");
                var text = con.QueryScalar("select Version from SchemaInfo").AsString();
                oldVersion = text.IsNotEmpty() ? new Version(text) : null;
            }

            _schema.Initialize(oldVersion);
            _schema.PostInitialize(oldVersion);
            using (var con = Connect())
            {
                con.Execute("delete from SchemaInfo");
                con.Execute("insert into SchemaInfo values (@0)", _schema.ApplicationVersion);
            }
        }
    }
}

namespace QuabeNix.Data.SQLite
{
    public enum DatabaseEncryptionMethod
    {
        None
    }

    public interface ISqliteDatabaseConfig
    {
        string FileName { get; }
    }

    /// <summary>
    /// An open connection; the values of a statement are its parameters @0, @1 …
    /// </summary>
    public sealed class SqliteDatabaseConnection : IDisposable
    {
        private readonly SqliteConnection _connection;

        internal SqliteDatabaseConnection(string connectionString)
        {
            _connection = new SqliteConnection(connectionString);
            _connection.Open();
            // Wait for the writes of other processes rather than fail
            Execute("pragma busy_timeout = 30000");
            Schema = new SqliteSchema(this);
        }

        public SqliteSchema Schema { get; }

        public int Execute(string sql, params object[] values)
        {
            using (var command = Command(sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        public int Insert(string table, string columns, params object[] values)
            => Execute($"insert into {table} ({columns}) values ({string.Join(", ", values.Select((value, index) => "@" + index))})",
                values);

        public int QueryInt(string sql) => QueryScalar(sql).Reflect().AsInt();

        public List<int> QueryInts(string sql)
        {
            var result = new List<int>();
            using (var command = Command(sql))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    result.Add(reader.GetValue(0).Reflect().AsInt());
                }
            }

            return result;
        }

        public IDbTransaction BeginTransaction() => _connection.BeginTransaction();

        internal object QueryScalar(string sql)
        {
            using (var command = Command(sql))
            {
                return command.ExecuteScalar();
            }
        }

        private SqliteCommand Command(string sql, params object[] values)
        {
            var command = new SqliteCommand(sql, _connection);
            for (var index = 0; index < values.Length; index++)
            {
                var value = values[index] is Enum || values[index] is Version ? values[index].ToString() : values[index];
                command.Parameters.AddWithValue("@" + index, value ?? DBNull.Value);
            }

            return command;
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }

    public sealed class SqliteSchema
    {
        private readonly SqliteDatabaseConnection _connection;

        internal SqliteSchema(SqliteDatabaseConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Creates the table unless it exists
        /// </summary>
        public void CreateTable(string name, [CanBeNull] string primaryKey, params string[] columns)
        {
            var definitions = columns.Select(column => column == primaryKey ? column + " primary key" : column);
            _connection.Execute($"create table if not exists {name} ({string.Join(", ", definitions)})");
        }
    }
}
