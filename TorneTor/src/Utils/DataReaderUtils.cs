/*
 * SQLite reader helpers that return null for a DBNull column instead of reading it with GetString
 * or GetDateTime. The int argument is passed on as the column ordinal.
 */
using System;
using System.Data.SQLite;

namespace TorneTor.Utils
{
    public static class DataReaderUtils
    {
        public static string GetStringOrNull(this SQLiteDataReader reader, int row)
        {
            return reader.IsDBNull(row) ? null : reader.GetString(row);
        }

        public static DateTime? GetDateTimeOrNull(this SQLiteDataReader reader, int row)
        {
            return reader.IsDBNull(row) ? (DateTime?)null : reader.GetDateTime(row);
        }
    }
}
