/*
 * Checks whether a newer client version is published by downloading a JSON index from the
 * configured update URL, deserializing it into UpdateInfo and comparing its dotted version with
 * the installed one. GetAvailableUpdate runs the check, logs any failure and rethrows it.
 * TryGetAvailableUpdate wraps that call and turns every exception into null, so its callers get
 * either an UpdateInfo or null. IsNewerThan is a static numeric comparison that can also be called
 * on its own.
 */
using TorneTor.Common.Config;
using TorneTor.Model.Update;
using TorneTor.Resources;
using TorneTor.Rest.Clients;
using Newtonsoft.Json;
using log4net;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;

namespace TorneTor.Resource
{
    public class UpdateResource
    {
        /// <summary>
        /// returns an UpdateInfo object with the currently available client update.
        /// returns null if no update is available or the check fails.
        /// </summary>
        public UpdateInfo TryGetAvailableUpdate ()
        {
            try
            {
                return GetAvailableUpdate();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// returns an UpdateInfo object with the currently available client update.
        /// returns null if no update is available.
        /// </summary>
        public UpdateInfo GetAvailableUpdate ()
        {
            try
            {
                if (installedVersion != null)
                {
                    UpdateInfo updateInfo = GetUpdateInfo();
                    // IsNewerThan throws ArgumentException when the two versions have different
                    // numbers of parts, or FormatException when a part is not numeric; both reach
                    // the catch below, are logged and rethrown.
                    if (IsNewerThan(updateInfo.Version, installedVersion))
                    {
                        logger.DebugFormat("New update available '{0}' > '{1}'.",
                            updateInfo.Version, installedVersion);
                        return updateInfo;
                    }
                }
                else
                {
                    logger.WarnFormat("Unable to determine current version. Cannot check for updates...");
                }
                return null;
            }
            catch (Exception e)
            {
                logger.Warn("Unable to check for updates", e);
                throw;
            }
        }

        /// <summary>
        /// Compares the parts as integers from left to right, and the first part that differs
        /// decides, so '1.10' is newer than '1.9'. Equal versions return false, e.g. '2.0.1'
        /// against '2.0.1'. The depths must match: '1.2' against '1.2.0' throws instead of
        /// comparing.
        /// </summary>
        public static bool IsNewerThan(string version1, string version2)
        {
            List<int> parts1 = version1.Split('.').Select(v => Convert.ToInt32(v)).ToList();
            List<int> parts2 = version2.Split('.').Select(v => Convert.ToInt32(v)).ToList();
            if (parts1.Count != parts2.Count)
            {
                throw new ArgumentException("Version numbers have different depth");
            }

            for (var i = 0; i < parts1.Count; i++)
            {
                if (parts1[i] > parts2[i])
                {
                    return true;
                }

                if (parts1[i] < parts2[i])
                {
                    return false;
                }
            }

            return false;
        }

        private UpdateInfo GetUpdateInfo()
        {
            using (var client = new UpdateCheckWebClient())
            {
                // Sets UTF-8 so that the downloaded JSON text is decoded as UTF-8 before it is
                // deserialized.
                client.Encoding = Encoding.UTF8;
                var json = client.DownloadString(updateIndexUrl);
                var updateInfo = JsonConvert.DeserializeObject<UpdateInfo>(json);
                return updateInfo;
            }
        }
        /// <summary>
        /// Read once when the instance is created; if it is null, GetAvailableUpdate logs a warning
        /// and returns null without any download.
        /// </summary>
        private readonly string installedVersion = Constants.ApplicationVersion;
        private readonly String updateIndexUrl = Configuration.updateIndexUrl;
        private static ILog logger = LogManager.GetLogger(typeof(UpdateResource));
    }
}
