/*
 * Base class for numbered schema updates. A subclass overrides Run and sends SQL through RunSql or
 * RunFile on Connection. The factory sets Connection, then calls Run inside a transaction. The
 * version number is read by reflection from the class's DbUpdateVersion attribute.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

namespace TorneTor.Persistence.Db.Update
{
    public abstract class DbUpdate
    {
        public abstract void Run();

        public SQLiteConnection Connection { get; set; }

        protected void RunSql(String sql, Dictionary<string, object> parameters = null)
        {
            using var command = new SQLiteCommand(sql, Connection);
            if (parameters != null)
            {
                foreach (var entry in parameters)
                {
                    command.Parameters.AddWithValue(entry.Key, entry.Value);
                }
            }
            command.ExecuteNonQuery();
        }

        protected void RunFile(String path)
        {
            RunSql(File.ReadAllText(path));
        }

        public long GetVersion()
        {
            return GetUpdateVersionAttibute().SequenceNumber;
        }

        public DbUpdateVersionAttribute GetUpdateVersionAttibute()
        {
            return GetUpdateVersionAttibute(GetType());
        }

        public static DbUpdateVersionAttribute GetUpdateVersionAttibute(Type t)
        {
            // If the exact type has no attribute, this returns null and GetVersion then throws.
            return (DbUpdateVersionAttribute)Attribute.GetCustomAttribute(t, typeof(DbUpdateVersionAttribute), false);
        }
    }
}
