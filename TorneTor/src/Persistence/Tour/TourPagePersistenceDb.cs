/*
 * Keeps a SQLite TourPage table of page ids together with the time each was last stored; the
 * constructor creates the table, StoreTourPage upserts a row, and LoadAll reads every row back.
 */
using TorneTor.Persistence.Db;
using TorneTor.Rest.Clients.Session;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;
using Dapper;
using Ninject;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace TorneTor.Persistence.Tour
{
    public class TourPagePersistenceDb : TourPagePersistence
    {
        private readonly DbConnectionProvider connectionProvider;

        [Inject]
        public TourPagePersistenceDb(DbConnectionProvider connectionProvider)
        {
            this.connectionProvider = connectionProvider;
            this.EnsureTableExists();
        }

        /// <summary>
        /// IF NOT EXISTS keeps existing rows when the class is constructed again.
        /// </summary>
        private void EnsureTableExists()
        {
            using (SQLiteCommand cmd = new SQLiteCommand("CREATE TABLE IF NOT EXISTS TourPage (Id VARCHAR(36) PRIMARY KEY, LastModified TIMESTAMP)",
                    this.connectionProvider.GetConnection<SQLiteConnection>()))
            {
                cmd.ExecuteNonQuery();
            }
        }

        public void StoreTourPage(TourPage tourPage)
        {
            // INSERT OR REPLACE makes a repeat store of the same Id overwrite its row instead of
            // adding another.
            using (SQLiteCommand command = new SQLiteCommand("INSERT OR REPLACE INTO TourPage (Id, LastModified) VALUES (@ID, @LAST_MODIFIED)", 
                this.connectionProvider.GetConnection<SQLiteConnection>()))
            {
                command.Parameters.AddWithValue("@ID", tourPage.Id);
                // LastModified is always the local time of the call, not a value taken from
                // tourPage.
                command.Parameters.AddWithValue("@LAST_MODIFIED", DateTime.Now);

                command.ExecuteNonQuery();
            }
        }

        public List<TourPage> LoadAll()
        {
            // Dapper maps the Id and LastModified columns onto TourPage properties by name; an
            // empty table gives an empty list.
            return connectionProvider.GetConnection().Query<TourPage>("SELECT * FROM TourPage").ToList();
        }
    }
}
