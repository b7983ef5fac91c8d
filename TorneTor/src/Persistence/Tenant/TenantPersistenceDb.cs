/*
 * Stores tenant records in a SQLite Tenant table keyed by Id, which is created if missing when the
 * class is constructed. Writes build an SQLiteCommand with named parameters on the provider's
 * connection cast to SQLiteConnection. Reads map rows onto Tenant through Dapper's Query.
 * StoreTenant inserts or overwrites by Id, Load returns one tenant or null, and the delete methods
 * remove one row or all rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorneTor.Persistence.Db;
using Dapper;
using Ninject;
using System.Data.SQLite;

namespace TorneTor.Persistence.Tenant
{
    public class TenantPersistenceDb : TenantPersistence
    {
        private readonly DbConnectionProvider connectionProvider;

        [Inject]
        public TenantPersistenceDb(DbConnectionProvider connectionProvider)
        {
            this.connectionProvider = connectionProvider;
            EnsureTableExists();
        }

        private void EnsureTableExists()
        {
            using (var cmd = new SQLiteCommand(
                "CREATE TABLE IF NOT EXISTS Tenant (Id VARCHAR(36) PRIMARY KEY, Name VARCHAR (255), Status VARCHAR (255), Expired INTEGER)",
                connectionProvider.GetConnection() as SQLiteConnection))
            {
                cmd.ExecuteNonQuery();
            }
        }

        public void StoreTenant(Tenant tenant)
        {
            // An existing row with the same Id is replaced whole, so every column is rewritten
            // from this tenant.
            using (var cmd = new SQLiteCommand("INSERT OR REPLACE INTO Tenant (Id, Name, Status, Expired) VALUES (@ID, @NAME, @STATUS, @EXPIRED)",
                connectionProvider.GetConnection() as SQLiteConnection))
            {
                cmd.Parameters.AddWithValue("@ID", tenant.Id);
                cmd.Parameters.AddWithValue("@NAME", tenant.Name);
                cmd.Parameters.AddWithValue("@STATUS", tenant.Status);
                // The Expired column is declared INTEGER, so this value is stored in an integer
                // column.
                cmd.Parameters.AddWithValue("@EXPIRED", tenant.Expired);
                cmd.ExecuteNonQuery();
            }
        }

        public Tenant Load(string id)
        {
            // LIMIT 1 keeps at most one row, so Single below cannot see duplicates; an unknown id
            // returns null.
            var tenantInfos = connectionProvider.GetConnection().Query<Tenant>("SELECT * FROM Tenant WHERE Id=@Id LIMIT 1", new { Id = id });
            if (!tenantInfos.Any())
            {
                return null;
            }
            return tenantInfos.Single();
        }

        public List<Tenant> LoadAll()
        {
            var tenantInfos = connectionProvider.GetConnection().Query<Tenant>("SELECT * FROM Tenant");
            return tenantInfos.ToList();
        }

        public void Delete(string id)
        {
            // An id with no row deletes nothing and raises no error.
            using (var cmd = new SQLiteCommand("DELETE FROM Tenant WHERE Id = @ID", connectionProvider.GetConnection() as SQLiteConnection))
            {
                cmd.Parameters.AddWithValue("@ID", id);
                cmd.ExecuteNonQuery();
            }
        }

        public void DeleteAll()
        {
            using (var cmd = new SQLiteCommand("DELETE FROM Tenant", connectionProvider.GetConnection() as SQLiteConnection))
            {
                cmd.ExecuteNonQuery();
            }
        }
    }
}
