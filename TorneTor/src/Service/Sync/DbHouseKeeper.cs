using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using Dapper;
using log4net;
using Ninject;
using System;

namespace TorneTor.Service.Sync
{
    public class DbHouseKeeper: IServiceComponent
    {
        private const int minEntriesForOptimization = 100;
        private const double minUpdatePercentage = 0.1;

        private ILog logger = LogManager.GetLogger(typeof(DbHouseKeeper));
        private readonly DbConnectionProvider connectionProvider;
        private readonly RegistryPersistence registryPersistence;
        private readonly TimeSpan minUpdateInterval = TimeSpan.FromHours(3);
        /// <summary>
        /// Starts at MinValue, so the interval check is true on the first call and the optimizer
        /// runs at once.
        /// </summary>
        private DateTime lastRunDateTime = DateTime.MinValue;
        private long lastRunRegistryCount = 0;

        [Inject]
        public DbHouseKeeper(DbConnectionProvider connectionProvider, RegistryPersistence registryPersistence)
        {
            this.connectionProvider = connectionProvider;
            this.registryPersistence = registryPersistence;
        }

        public void DoWork()
        {
            try
            {
                RunOptimizer();
            }
            catch (Exception e)
            {
                logger.Error("Running optimizer failed.", e);
            }
        }

        private void RunOptimizer()
        {
            var now = DateTime.Now;
            var registryCount = registryPersistence.Count;
            if (now - lastRunDateTime > minUpdateInterval || SignificantFractionChanged(registryCount))
            {
                logger.DebugFormat("Registry persistence contains {0} entries.", registryCount);
                Optimize();
                logger.DebugFormat("Running db optimizer took {0}.", DateTime.Now - now);
                lastRunRegistryCount = registryCount;
                lastRunDateTime = now;
            }
        }

        private bool SignificantFractionChanged(long count)
        {
            // With an empty registry it runs only if the last run saw entries, so emptying the
            // registry triggers one run and no more.
            if (count == 0) return lastRunRegistryCount != 0;
            if (count < minEntriesForOptimization) return false;

            // Compares against the current count. Last 1000 and now 1200 gives |1 - 1000/1200| ≈
            // 0.167 > 0.1, so it runs; now 1050 gives ≈ 0.048, so it does not.
            return Math.Abs(1 - Convert.ToDouble(lastRunRegistryCount) / count) > minUpdatePercentage;
        }

        private void Optimize()
        {
            var connection = connectionProvider.GetConnection();
            connection.Execute("PRAGMA optimize;");
        }
    }
}
