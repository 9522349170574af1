/*
 * Describes the database for one instance folder: an unencrypted monitor.db file, versioned by the
 * entry assembly and accepting versions from 1.0 on. PostInitialize creates the CommandInfo table
 * (Command, Version, KeepAlive), which Program writes when a command starts and polls for its
 * keep-alive value.
 */
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using System;
using System.IO;

namespace QuabeNix.ZALVOTOInventory
{
    public class Schema : IDatabaseSchema, IDatabaseSchemaInfo
    {
        public Schema(string directoryName)
        {
            FileName = Path.Combine(directoryName, "monitor.db");
        }

        public string ApplicationEncryptionKey
            => "<application-encryption-key>";

        public Version ApplicationVersion
            => AppInfo.Entry.Version;

        public Version MinimumVersion
            => new Version(1, 0);

        public string FileName { get; }

        public DatabaseEncryptionMethod EncryptionMethod
            => DatabaseEncryptionMethod.None;

        public void Initialize(Version oldVersion)
        {
        }

        public void PostInitialize(Version oldVersion)
        {
            var database = (SqliteDatabaseManager)DatabaseManager.Current;
            using (var con = database.Connect())
            {
                con.Schema.CreateTable("CommandInfo", null,
                    "Command", "Version", "KeepAlive");
            }
        }
    }
}
