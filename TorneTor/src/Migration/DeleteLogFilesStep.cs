/*
 * Deletes the log files whose names start with "client.log" when a proxy password is set, then
 * restarts logging. Logging is shut down first so the log files are not held open during the
 * deletes. A file that cannot be deleted is skipped, so the remaining files are still tried.
 */
using log4net;
using System.IO;

using TorneTor.Common.Config;
using TorneTor.Resource;

namespace TorneTor.Migration
{
    public class DeleteLogFilesStep : IDataMigrationStep
    {
        private readonly SettingsResource settingsResource;
        public int DataMigrationLevel => 3;

        public DeleteLogFilesStep(SettingsResource settingsResource)
        {
            this.settingsResource = settingsResource;
        }

        public void Run()
        {
            if (!string.IsNullOrWhiteSpace(settingsResource.ProxyPassword))
            {
                LogManager.Shutdown();
                var logDir = new DirectoryInfo(System.IO.Path.GetDirectoryName(Constants.LogFilePath));
                foreach (var logFile in logDir.GetFiles())
                {
                    if (logFile.Name.StartsWith("client.log"))
                    {
                        try
                        {
                            logFile.Delete();
                        }
                        catch
                        {
                        }
                    }
                }
                // Logging has to be set up again here because LogManager.Shutdown closed every
                // appender.
                Constants.InitLogger();
            }
        }
    }
}
