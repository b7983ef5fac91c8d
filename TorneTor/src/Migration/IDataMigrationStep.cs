/*
 * A single migration step that has an integer level and a Run action.
 */
namespace TorneTor.Migration
{
    internal interface IDataMigrationStep
    {
        int DataMigrationLevel { get; }

        void Run();
    }
}
