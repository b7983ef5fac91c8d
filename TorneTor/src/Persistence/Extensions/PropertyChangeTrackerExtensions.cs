/*
 * Builds the SET clause and the matching parameters for an SQL update from the property names a
 * PropertyChangeTracker lists as changed. Each value is read back by reflection from the tracker's
 * public property of the same name. Both methods walk ChangedProperties, so the placeholders and
 * the parameters line up only if that list stays the same between the two calls.
 */
using System;
using System.Linq;
using System.Data.SQLite;
using TorneTor.Persistence.Db;
using TorneTor.Model;

namespace TorneTor.Persistence.Extensions
{
    public static class PropertyChangeTrackerExtensions
    {
        internal static string CreateSqlUpdateFields(this PropertyChangeTracker self)
        {
            // Example: changed [Name, Status] gives "Name = @Name, Status = @Status". Aggregate
            // without a seed throws InvalidOperationException on an empty list, so only build this
            // when something changed.
            return self.ChangedProperties
                .Select((p) => p + " = @" + p)
                .Aggregate((curr, next) => curr + ", " + next);
        }

        internal static void AddParametersToCommand(this PropertyChangeTracker self, SQLiteCommand command)
        {
            foreach (var propertyName in self.ChangedProperties)
            {
                command.Parameters.AddWithValue("@" + propertyName, GetValueOfProperty(self, propertyName));

            }
        }

        private static Object GetValueOfProperty(PropertyChangeTracker changeTracker, string propertyName)
        {
            // A name with no matching public property makes GetProperty return null, and this line
            // then throws.
            return changeTracker.GetType().GetProperty(propertyName).GetValue(changeTracker);
        }
    }
}
