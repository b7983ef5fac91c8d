/*
 * Stores timeline events in a SQLite Events table and moves them through statuses. Each instance
 * first creates the table and its indexes, then every method builds a parameterized command on the
 * connection from the shared provider. StoreTimelineEntries inserts entries as NEW; status
 * updates, resets and clean-up then change or delete rows by status, while document and collection
 * lookups match substrings inside the JSON Details column. ReadOne turns rows back into
 * TimelineEntry objects and depends on the column order of the CREATE TABLE statement.
 */
using TorneTor.Persistence.Db;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;
using Dapper;
using Newtonsoft.Json;
using Ninject;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text;

namespace TorneTor.Persistence.Timeline {
    public class TimelinePersistenceDb : TimelinePersistence {

        /// <summary>
        /// Supplies the connection for every command; commands are disposed after use, but this
        /// class never closes the connection itself.
        /// </summary>
        private readonly DbConnectionProvider connectionProvider;

        [Inject]
        public TimelinePersistenceDb(DbConnectionProvider connectionProvider) {
            this.connectionProvider = connectionProvider;
            // Runs during construction so every later query can rely on the Events table and its
            // indexes existing.
            this.EnsureTableExists();
        }

        /// <summary>
        /// IF NOT EXISTS leaves existing tables, indexes and rows as they are when another instance
        /// is constructed against the same database.
        /// </summary>
        private void EnsureTableExists() {

            // ReadOne's ordinal indexes rely on this column order: 0 Id, 1 UserId, 2 Type, 3
            // Status, 4 CreationDate, 5 Details, 6 Creator.
            using (SQLiteCommand cmd = new SQLiteCommand("CREATE TABLE IF NOT EXISTS Events (Id VARCHAR(36) PRIMARY KEY, UserId VARCHAR(36), Type VARCHAR(255), Status INTEGER, CreationDate TIMESTAMP, Details TEXT, Creator VARCHAR(36))",
                    this.connectionProvider.GetConnection() as SQLiteConnection))
                cmd.ExecuteNonQuery();

            // The three indexes cover what the queries below filter or sort on: CreationDate for
            // ordering and date ranges, UserId for the last-event lookup, and Status for status
            // filters and updates.
            this.connectionProvider.GetConnection().Execute("CREATE INDEX IF NOT EXISTS CreationDateIndex ON Events (CreationDate)");
            this.connectionProvider.GetConnection().Execute("CREATE INDEX IF NOT EXISTS UserIdIndex ON Events (UserId)");
            this.connectionProvider.GetConnection().Execute("CREATE INDEX IF NOT EXISTS StatusIndex ON Events (Status)");
        }

        public void DeleteTimelineEntry(string id) {
            using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM Events WHERE Id = @ID", this.connectionProvider.GetConnection() as SQLiteConnection)) {
                cmd.Parameters.AddWithValue("@ID", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the newest CreationDate for the user, or null when the user has no rows, because
        /// ExecuteScalar yields null on an empty result.
        /// </summary>
        public DateTime? GetLastEventTimeForUser(String userId) {
            using (SQLiteCommand cmd = new SQLiteCommand("SELECT CreationDate FROM Events WHERE UserId = @USER_ID ORDER BY CreationDate DESC LIMIT 1",
                    this.connectionProvider.GetConnection() as SQLiteConnection)) {
                cmd.Parameters.AddWithValue("@USER_ID", userId);

                return (DateTime?)cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Results come oldest first; an empty list is returned when nothing matches.
        /// </summary>
        public List<TimelineEntry> GetEventsWithStatus(TimelineEntryStatus status) {
            using (SQLiteCommand command = new SQLiteCommand("SELECT * FROM Events WHERE Status = @STATUS ORDER BY CreationDate ASC",
                        this.connectionProvider.GetConnection() as SQLiteConnection)) {
                command.Parameters.AddWithValue("@STATUS", status);
                List<TimelineEntry> events = new List<TimelineEntry>();
                using (var reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        events.Add(ReadOne(reader));
                    }
                }
                return events;
            }
        }

        /// <summary>
        /// Inverts the condition of GetEventsWithStatus and returns every entry whose status
        /// differs from the given one.
        /// </summary>
        public List<TimelineEntry> GetEventsNotWithStatus(TimelineEntryStatus status) {
            using (SQLiteCommand command = new SQLiteCommand("SELECT * FROM Events WHERE Status != @STATUS ORDER BY CreationDate ASC",
                        this.connectionProvider.GetConnection() as SQLiteConnection)) {
                command.Parameters.AddWithValue("@STATUS", status);
                List<TimelineEntry> events = new List<TimelineEntry>();
                using (var reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        events.Add(ReadOne(reader));
                    }
                }
                return events;
            }
        }

        /// <summary>
        /// Matches rows whose Details JSON contains "document-id":"&lt;id&gt;" anywhere in the
        /// text, so this is a substring scan rather than an indexed lookup.
        /// </summary>
        public List<TimelineEntry> GetEventsWithDocumentId(String documentId) {
            using (SQLiteCommand command = new SQLiteCommand("SELECT * FROM Events WHERE Details LIKE @DOCUMENT_ID ORDER BY CreationDate ASC",
                        this.connectionProvider.GetConnection() as SQLiteConnection)) {
                // The pattern has no spaces around the colon because JsonConvert.SerializeObject
                // writes compact JSON by default, which is how StoreTimelineEntries saves Details;
                // for id 42 the pattern is %"document-id":"42"%.
                command.Parameters.AddWithValue("@DOCUMENT_ID", "%\"document-id\":\"" + documentId + "\"%");
                List<TimelineEntry> events = new List<TimelineEntry>();
                using (var reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        events.Add(ReadOne(reader));
                    }
                }
                return events;
            }
        }

        /// <summary>
        /// Overwrites UserId on each passed entry before inserting it, so the caller's objects are
        /// changed as well.
        /// </summary>
        public void StoreTimelineEntries(List<TimelineEntry> entries, string userId) {
            entries.ForEach(entry => {
                entry.UserId = userId;
                // INSERT OR IGNORE leaves a row with an existing Id untouched, so storing the same
                // entry twice keeps its first version and its current status.
                using (SQLiteCommand command = new SQLiteCommand("INSERT OR IGNORE INTO Events (Id, UserId, Creator, Type, Status, CreationDate, Details) VALUES (@ID, @USER_ID, @CREATOR, @TYPE, @STATUS, @CREATIONDATE, @DETAILS)", 
                    this.connectionProvider.GetConnection() as SQLiteConnection)) {
                    command.Parameters.AddWithValue("@ID", entry.Id);
                    command.Parameters.AddWithValue("@USER_ID", entry.UserId);
                    command.Parameters.AddWithValue("@CREATOR", entry.Creator);
                    command.Parameters.AddWithValue("@TYPE", entry.Type);
                    // Every stored entry starts as NEW, whatever status the entry object carried.
                    command.Parameters.AddWithValue("@STATUS", TimelineEntryStatus.NEW);
                    command.Parameters.AddWithValue("@CREATIONDATE", entry.Timestamp);
                    command.Parameters.AddWithValue("@DETAILS", JsonConvert.SerializeObject(entry.Details));

                    command.ExecuteNonQuery();
                }
            });
        }

        public bool UpdateEventStatus(String id, TimelineEntryStatus status) {
            using (SQLiteCommand command = new SQLiteCommand("UPDATE Events SET Status=@Status WHERE Id=@Id AND Status <> @Status",
                this.connectionProvider.GetConnection() as SQLiteConnection)) {
                command.Parameters.AddWithValue("@Id", id);
                command.Parameters.AddWithValue("@Status", status);

                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Both date bounds are exclusive here, unlike the inclusive start in the FindNext methods,
        /// and the dates are bound as text in the form produced by ToSqlDateString.
        /// </summary>
        public void UpdateEventStatusesForDocumentIdBetween(string documentId, DateTime start, DateTime end, TimelineEntryStatus status) {
            using (SQLiteCommand command = new SQLiteCommand("UPDATE Events SET Status=@STATUS WHERE Details LIKE @DOCUMENT_ID AND CreationDate > @START_DATE AND CreationDate < @END_DATE",
                        this.connectionProvider.GetConnection() as SQLiteConnection)) {
                command.Parameters.AddWithValue("@DOCUMENT_ID", "%\"document-id\":\"" + documentId + "\"%");
                command.Parameters.AddWithValue("@START_DATE", ToSqlDateString(start));
                command.Parameters.AddWithValue("@END_DATE", ToSqlDateString(end));
                command.Parameters.AddWithValue("@STATUS", status);

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Moves entries left in STARTED or FAILED back to NEW, so a later GetEventsWithStatus(NEW)
        /// returns them again; FINISHED and SKIPPED rows are left as they are.
        /// </summary>
        public void ResetTimelineEntryStates() {
            using (SQLiteCommand command = new SQLiteCommand("UPDATE Events SET Status=@NEW WHERE Status=@FAILED OR Status=@STARTED",
                    this.connectionProvider.GetConnection() as SQLiteConnection)) {
                command.Parameters.AddWithValue("@NEW", TimelineEntryStatus.NEW);
                command.Parameters.AddWithValue("@STARTED", TimelineEntryStatus.STARTED);
                command.Parameters.AddWithValue("@FAILED", TimelineEntryStatus.FAILED);

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes only FINISHED and SKIPPED entries; NEW, STARTED and FAILED rows stay.
        /// </summary>
        public void CleanUpEvents() {
            using (SQLiteCommand command = new SQLiteCommand("DELETE FROM Events WHERE (Status=@FINISHED OR Status=@SKIPPED) ",
                        this.connectionProvider.GetConnection() as SQLiteConnection)) {
                command.Parameters.AddWithValue("@FINISHED", TimelineEntryStatus.FINISHED);
                command.Parameters.AddWithValue("@SKIPPED", TimelineEntryStatus.SKIPPED);

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the earliest entry for the document whose Type is one of the given types and
        /// whose CreationDate is at or after startDate, or null when none match.
        /// </summary>
        public TimelineEntry FindNextDocumentEventWithType(string documentId, DateTime startDate, string[] types) {
            // Builds one placeholder per type so each value is bound as a parameter; for three
            // types the list is @VAL_0,@VAL_1,@VAL_2, and the loop below fills them in the same
            // order.
            string paramString = String.Join(",", Enumerable.Range(0, types.Length).Select(x => "@VAL_" + x));
            using (SQLiteCommand command = new SQLiteCommand("SELECT * FROM Events WHERE Type IN (" + paramString + ") AND CreationDate >= @DATE AND Details LIKE @DOCUMENT_ID ORDER BY CreationDate ASC LIMIT 1",
                        this.connectionProvider.GetConnection() as SQLiteConnection)) {
                command.Parameters.AddWithValue("@DOCUMENT_ID", "%\"document-id\":\"" + documentId + "\"%");
                command.Parameters.AddWithValue("@DATE", ToSqlDateString(startDate));
                for (int inx = 0; inx < types.Length; inx++) {
                    command.Parameters.AddWithValue("@VAL_" + inx, types[inx]);
                }

                using (var reader = command.ExecuteReader()) {
                    if (reader.Read()) {
                        return ReadOne(reader);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Works like FindNextDocumentEventWithType, but matches "collection":"&lt;id&gt;" in the
        /// Details JSON instead of the document id.
        /// </summary>
        public TimelineEntry FindNextCollectionEventWithType(string collectionId, DateTime startDate, string[] types) {
            string paramString = String.Join(",", Enumerable.Range(0, types.Length).Select(x => "@VAL_" + x));
            using (SQLiteCommand command = new SQLiteCommand("SELECT * FROM Events WHERE Type IN (" + paramString + ") AND CreationDate >= @DATE AND Details LIKE @COLLECTION_ID ORDER BY CreationDate ASC LIMIT 1",
                        this.connectionProvider.GetConnection() as SQLiteConnection)) {
                command.Parameters.AddWithValue("@COLLECTION_ID", "%\"collection\":\"" + collectionId + "\"%");
                command.Parameters.AddWithValue("@DATE", ToSqlDateString(startDate));
                for (int inx = 0; inx < types.Length; inx++) {
                    command.Parameters.AddWithValue("@VAL_" + inx, types[inx]);
                }

                using (var reader = command.ExecuteReader()) {
                    if (reader.Read()) {
                        return ReadOne(reader);
                    }
                }
            }

            return null;
        }

        public void DeleteAll() {
            using (SQLiteCommand command = new SQLiteCommand("DELETE FROM Events", this.connectionProvider.GetConnection() as SQLiteConnection)) {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Produces year-month-day with 24-hour time to whole seconds, dropping any fraction of a
        /// second.
        /// </summary>
        private static string ToSqlDateString(DateTime startDate) {
            return startDate.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Reads by column position, so it depends on SELECT * returning columns in CREATE TABLE
        /// order; Status (column 3) is not read, Details is parsed from JSON into a dictionary, and
        /// Creator may come back null.
        /// </summary>
        private static TimelineEntry ReadOne(SQLiteDataReader reader) {
            return new TimelineEntry() {
                Id = reader.GetString(0),
                UserId = reader.GetString(1),
                Type = reader.GetString(2),
                Timestamp = reader.GetDateTime(4),
                Details = JsonConvert.DeserializeObject<Dictionary<String, Object>>(reader.GetString(5)),
                Creator = DataReaderUtils.GetStringOrNull(reader, 6)
            };
        }
    }
}
