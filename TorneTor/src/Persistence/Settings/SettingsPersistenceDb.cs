/*
 * Keeps settings as text in a key-value SQLite table, which is created if missing on construction.
 * SetValue stores the value's ToString under the key, replacing any earlier row, and GetValue
 * reads it back as a string.
 */
using System;
using TorneTor.Persistence.Db;
using Dapper;
using Ninject;
using System.Data.SQLite;

namespace TorneTor.Persistence.Settings
{
    public class SettingsPersistenceDb : SettingsPersistence
    {
        private readonly DbConnectionProvider connectionProvider;

        [Inject]
        public SettingsPersistenceDb(DbConnectionProvider connectionProvider)
        {
            this.connectionProvider = connectionProvider;
            EnsureTableExists();
        }

        public void EnsureTableExists()
        {
            connectionProvider.GetConnection().Execute(
                "CREATE TABLE IF NOT EXISTS Settings ( Key VARCHAR(256) PRIMARY KEY, Value TEXT)"
            );
        }

        public void SetValue(string key, IConvertible value)
        {
            // Key is the primary key, so the table keeps one row per key; a null value is stored
            // as NULL.
            connectionProvider.GetConnection().Execute(
                "INSERT OR REPLACE INTO Settings VALUES (@Key, @Value)",
                new { Key = key, Value = value?.ToString() }
            );
        }

        public string GetValue(string key)
        {
            // Returns null both when the key is absent and when its stored value is NULL, so the
            // two cases look the same to callers.
            return connectionProvider.GetConnection().ExecuteScalar<string>(
                "SELECT Value FROM Settings WHERE Key = @Key",
                new { Key = key }
            );
        }
    }
}
