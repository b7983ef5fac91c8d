/*
 * Logs at debug level how long an operation has run since startTime, but only when that exceeds
 * Constants.PerformanceLogThreshold. The end time is local DateTime.Now, so startTime has to come
 * from DateTime.Now too.
 */
using TorneTor.Common.Config;
using log4net;
using System;

namespace TorneTor.Utils
{
    public static class PerformanceLogUtils
    {

        private static readonly ILog logger = LogManager.GetLogger(typeof(PerformanceLogUtils));

        public static void LogDurationIfNeeded(Type type, DateTime startTime)
        {
            var endTime = DateTime.Now;
            var duration = endTime.Subtract(startTime);
            if (duration > Constants.PerformanceLogThreshold)
            {
                logger.DebugFormat("Running '{0}' took {1}ms.", type.Name, duration.TotalMilliseconds);
            }
        }

    }
}
