/*
 * Registers the data migration resource with Ninject as one shared instance.
 */
namespace TorneTor.Migration
{
    using Ninject.Modules;

    /// <inheritdoc />
    public class MigrationModule : NinjectModule
    {
        /// <inheritdoc />
        public override void Load()
        {
            // One instance shares the running flag, so overlapping runs are refused.
            Bind<MigrationResource>().ToSelf().InSingletonScope();
        }
    }
}
