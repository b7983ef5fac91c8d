/*
 * Finds update classes by reflection in the assembly that defines DbUpdate, keeping those marked
 * with DbUpdateVersion, and turns a version range into an ordered chain of update instances.
 * GetUpdates filters and sorts the types, and ValidateUpdateTypes checks that they form an
 * unbroken run ending at the target. Instances are created only as the result is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TorneTor.Persistence.Db.Update
{
    public class DbUpdateContext
    {
        public static int GetLatestVersion()
        {
            // Enumerable.Max throws InvalidOperationException when no marked type exists.
            return GetUpdateTypes().Max(GetSequenceNumber);
        }

        public static IEnumerable<DbUpdate> GetAllUpdates()
        {
            return GetUpdates(0, GetLatestVersion());
        }

        public static IEnumerable<DbUpdate> GetUpdates(long currentVersion, long targetVersion)
        {
            // Only a lower bound is applied. For example, with updates 19 to 22 present, current
            // 18 and target 21, validation ends at 22 and throws
            // UnsupportedDatabaseVersionException.
            var types = GetUpdateTypes()
                .Where(t => GetSequenceNumber(t) > currentVersion)
                .OrderBy(GetSequenceNumber);

            ValidateUpdateTypes(currentVersion, targetVersion, types);

            // The query is lazy, so the types are scanned again here and each update is
            // constructed only when the caller iterates. Activator needs a public parameterless
            // constructor.
            return types.Select(t => CreateInstance(t));
        }

        private static DbUpdate CreateInstance(Type t)
        {
            return ((DbUpdate)Activator.CreateInstance(t));
        }

        private static IEnumerable<Type> GetUpdateTypes()
        {
            // GetExecutingAssembly breaks unit tests because it gets TorneTor.Persistence.Tests assembly
            return GetLoadableTypes(typeof(DbUpdate).Assembly)
                .Where(IsDbUpdateScript);
        }

        public static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types that failed to load appear as null entries and are dropped.
                return e.Types.Where(t => t != null);
            }
        }

        public static void ValidateUpdateTypes(long currentVersion, long targetVersion, IEnumerable<Type> types)
        {
            long atSequenceNumber = currentVersion + 0;
            foreach (var type in types)
            {
                var sequence = GetSequenceNumber(type);
                // Each sequence number must be exactly one past the previous. Starting from 18,
                // the run 19, 21 throws at 21, and a duplicate 19 also throws.
                if (sequence != (atSequenceNumber + 1))
                {
                    throw new OutOfOrderUpdateException($"{type.Name} has out of order sequence number");
                }

                atSequenceNumber = sequence;

                if (!typeof(DbUpdate).IsAssignableFrom(type))
                {
                    throw new InvalidUpdateTypeException($"{type.Name} does not implement {typeof(DbUpdate).Name}");
                }
            }

            if (atSequenceNumber != targetVersion)
            {
                throw new UnsupportedDatabaseVersionException($"Cannot find an update path from {currentVersion} to {targetVersion}");
            }
        }

        private static bool IsDbUpdateScript(Type t)
        {
            return DbUpdate.GetUpdateVersionAttibute(t) != null;
        }

        public static int GetSequenceNumber(Type t)
        {
            return DbUpdate.GetUpdateVersionAttibute(t).SequenceNumber;
        }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public class DbUpdateVersionAttribute : Attribute
    {
        public int SequenceNumber { get; private set; }

        public DbUpdateVersionAttribute(int sequenceNumber)
        {
            SequenceNumber = sequenceNumber;
        }
    }
}
