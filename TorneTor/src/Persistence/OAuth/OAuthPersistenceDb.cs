/*
 * Persists OAuth token data per user in an OAuth table, using raw SQLite commands on the
 * provider's connection rather than Dapper. Access and refresh tokens go through
 * DataProtectionUtils.Protect before they are written and through Unprotect when read back, so the
 * table holds only the protected form. Rows are keyed by UserId and can also be found by email,
 * optionally narrowed by tenant. Every read maps columns by position through LoadOne, so all
 * readers depend on the column order fixed in EnsureTableExists.
 */
namespace TorneTor.Persistence.OAuth
{
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Data.SQLite;

    using TorneTor.Persistence.Db;
    using TorneTor.Rest.Clients.OAuth;
    using TorneTor.Utils;

    using Ninject;

    public class OAuthPersistenceDb : OAuthPersistence
    {
        private readonly DbConnectionProvider connectionProvider;

        [Inject]
        public OAuthPersistenceDb(DbConnectionProvider connectionProvider)
        {
            this.connectionProvider = connectionProvider;

            this.EnsureTableExists();
        }

        private void EnsureTableExists()
        {
            // Column order here is UserId, Email, TenantId, TokenType, AccessToken, RefreshToken,
            // ExpiryDate. LoadOne reads by these indexes and StoreOAuthData writes by these
            // positions.
            using (var command = new SQLiteCommand("CREATE TABLE IF NOT EXISTS OAuth (UserId VARCHAR(36) PRIMARY KEY, Email VARCHAR(255), TenantId VARCHAR(36), TokenType VARCHAR(255), " +
                                                   "AccessToken VARCHAR(36), RefreshToken VARCHAR(36), ExpiryDate BIGINT)", this.connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.ExecuteNonQuery();
            }
        }

        public OAuthInfo LoadOAuthData(string userId)
        {
            using (var command = new SQLiteCommand("SELECT * FROM OAuth WHERE UserId = @USER_ID", this.connectionProvider.GetConnection() as SQLiteConnection))
            {
                // The user id is bound as a named parameter, not placed in the SQL text.
                command.Parameters.AddWithValue("@USER_ID", userId);

                using (var reader = command.ExecuteReader())
                {
                    // UserId is the primary key, so at most one row matches; no match returns
                    // null.
                    if (reader.Read())
                    {
                        return this.LoadOne(reader);
                    }

                    return null;
                }
            }
        }

        public OAuthInfo LoadOAuthData(string email, string tenantId)
        {
            using (var command = new SQLiteCommand("SELECT * FROM OAuth WHERE Email = @EMAIL AND TenantId = @TENANT_ID", this.connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@EMAIL", email);
                command.Parameters.AddWithValue("@TENANT_ID", tenantId);

                using (var reader = command.ExecuteReader())
                {
                    // Only the first row read is used, and any other rows with the same email and
                    // tenant are ignored. No match returns null.
                    if (reader.Read())
                    {
                        return this.LoadOne(reader);
                    }

                    return null;
                }
            }
        }

        private OAuthInfo LoadOne(DbDataReader reader)
        {
            // Indexes 0 to 6 follow the table's column order. The two token columns are
            // unprotected here, and the stored ExpiryDate is put back into expires_in.
            return new OAuthInfo
                   {
                       UserId = reader.GetString(0),
                       Email = reader.GetString(1),
                       TenantId = reader.GetString(2),
                       token_type = reader.GetString(3),
                       access_token = DataProtectionUtils.Unprotect(reader.GetString(4)),
                       refresh_token = DataProtectionUtils.Unprotect(reader.GetString(5)),
                       expires_in = reader.GetInt64(6)
                   };
        }

        public void StoreOAuthData(string userId, string email, string tenantId, OAuthInfo token)
        {
            // INSERT OR REPLACE overwrites any existing row with the same UserId, so storing again
            // for a user replaces all seven columns.
            using (var command = new SQLiteCommand("INSERT OR REPLACE INTO OAuth VALUES (@USER_ID, @EMAIL, @TENANT_ID, @TYPE, @ACCESS_TOKEN, @REFRESH_TOKEN, @EXPIRY_DATE)",
                                                  this.connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@USER_ID", userId);
                command.Parameters.AddWithValue("@EMAIL", email);
                command.Parameters.AddWithValue("@TENANT_ID", tenantId);
                command.Parameters.AddWithValue("@TYPE", token.token_type);
                // Tokens are protected before binding, so only the protected form reaches the
                // table.
                command.Parameters.AddWithValue("@ACCESS_TOKEN", DataProtectionUtils.Protect(token.access_token));
                command.Parameters.AddWithValue("@REFRESH_TOKEN", DataProtectionUtils.Protect(token.refresh_token));
                // expires_in is written unchanged into the ExpiryDate column.
                command.Parameters.AddWithValue("@EXPIRY_DATE", token.expires_in);

                command.ExecuteNonQuery();
            }
        }

        public void UpdateOAuthData(OAuthInfo token)
        {
            // Only the token fields change; Email and TenantId keep their stored values. A UserId
            // with no row updates nothing and raises no error.
            using (var command = new SQLiteCommand("UPDATE OAuth SET TokenType=@TYPE, AccessToken=@ACCESS_TOKEN, RefreshToken=@REFRESH_TOKEN, ExpiryDate=@EXPIRY_DATE " +
                                                  "WHERE UserId=@USER_ID", this.connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@USER_ID", token.UserId);
                command.Parameters.AddWithValue("@TYPE", token.token_type);
                command.Parameters.AddWithValue("@ACCESS_TOKEN", DataProtectionUtils.Protect(token.access_token));
                command.Parameters.AddWithValue("@REFRESH_TOKEN", DataProtectionUtils.Protect(token.refresh_token));
                command.Parameters.AddWithValue("@EXPIRY_DATE", token.expires_in);

                command.ExecuteNonQuery();
            }
        }

        public void DeleteUserOAuthData(string userId)
        {
            using (var command = new SQLiteCommand("DELETE FROM OAuth WHERE UserId=@USER_ID", this.connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@USER_ID", userId);
                command.ExecuteNonQuery();
            }
        }

        public List<OAuthInfo> GetOAuthDataForLogin(string email)
        {
            using (var command = new SQLiteCommand("SELECT * FROM OAuth WHERE Email = @EMAIL", this.connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.Parameters.AddWithValue("@EMAIL", email);

                using (var reader = command.ExecuteReader())
                {
                    var entries = new List<OAuthInfo>();

                    // Collects every row for the email across all tenants; no match returns an
                    // empty list rather than null.
                    while (reader.Read())
                    {
                        entries.Add(this.LoadOne(reader));
                    }

                    return entries;
                }
            }
        }

        public List<OAuthInfo> GetAllOAuthData()
        {
            // Reads the whole table and unprotects each row's tokens; an empty table gives an
            // empty list.
            using (var command = new SQLiteCommand("SELECT * FROM OAuth", this.connectionProvider.GetConnection() as SQLiteConnection))
            {
                using (var reader = command.ExecuteReader())
                {
                    var entries = new List<OAuthInfo>();

                    while (reader.Read())
                    {
                        entries.Add(this.LoadOne(reader));
                    }

                    return entries;
                }
            }
        }

        public void DeleteAll()
        {
            // Removes the token data of every user.
            using (var command = new SQLiteCommand("DELETE FROM OAuth", this.connectionProvider.GetConnection() as SQLiteConnection))
            {
                command.ExecuteNonQuery();
            }
        }
    }
}
