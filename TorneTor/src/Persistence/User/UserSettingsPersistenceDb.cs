/*
 * Stores named on/off settings per user in a SQLite UserTenantSettings table: Clear removes a
 * user's rows, Insert adds one row, and Get reads a single flag back.
 */
using TorneTor.Persistence.Db;
using Dapper;
using Ninject;
using System.Data.SQLite;

namespace TorneTor.Persistence.User
{
    public class UserSettingsConstants
    {
        public const string UNARCHIVING = "unarchiving";
    }

    public class UserSettingsPersistenceDb : UserSettingsPersistence
    {
        private readonly DbConnectionProvider connectionProvider;

        [Inject]
        public UserSettingsPersistenceDb(DbConnectionProvider connectionProvider)
        {
            this.connectionProvider = connectionProvider;
            this.EnsureTableExists();
        }

        private void EnsureTableExists()
        {
            // The table has no key or unique constraint, so the same name and user can be inserted
            // more than once.
            using (SQLiteCommand cmd = new SQLiteCommand("CREATE TABLE IF NOT EXISTS UserTenantSettings (Name VARCHAR (255), User VARCHAR (36), Enabled INTEGER)", 
                    this.connectionProvider.GetConnection() as SQLiteConnection))
            {
                cmd.ExecuteNonQuery();
            }
        }
        public void Clear(string user)
        {
            // IS instead of = lets a null user match rows whose User column is NULL.
            SqlMapper.Execute(connectionProvider.GetConnection(), "DELETE FROM UserTenantSettings WHERE User IS @User", new { User = user });
        }

        public void Insert(string name, string user, bool enabled)
        {
            SqlMapper.Execute(connectionProvider.GetConnection(), "INSERT INTO UserTenantSettings (Name, User, Enabled) VALUES (@Name, @User, @Enabled)", new { Name = name, User = user, Enabled = enabled });
        }

        public bool Get(string name, string user)
        {
            // Returns false when no row matches; Dapper's QuerySingleOrDefault throws when more
            // than one row matches, so this only succeeds while at most one row exists per name
            // and user, as after Clear followed by a single Insert.
            return SqlMapper.QuerySingleOrDefault<bool>(connectionProvider.GetConnection(), "SELECT Enabled FROM UserTenantSettings WHERE Name = @Name AND User = @User", new { Name = name, User = user });
        }
    }
}
