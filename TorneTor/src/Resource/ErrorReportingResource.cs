using System;
using System.Diagnostics;
using System.Linq;
using TorneTor.CommunicationService.Model;
using TorneTor.Persistence.User;
using TorneTor.Resources;
using TorneTor.Utils;
using log4net;
using Ninject;

namespace TorneTor.Resource
{
    /// <summary>
    /// Offers an error report to the user. When the user chooses to send it, it goes by mail to
    /// the support address, with the user's optional description in front.
    /// </summary>
    public class ErrorReportingResource
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(ErrorReportingResource));

        private readonly UserPersistence userPersistence;

        [Inject]
        public ErrorReportingResource(UserPersistence userPersistence)
        {
            this.userPersistence = userPersistence;
        }

        public void ReportError(ErrorReportTag tag, Exception e)
        {
            var report = ErrorReportingUtils.CreateErrorReport(tag, userPersistence.LoadAllUsers().Select(u => u.Id), e);
            logger.Error(report);

            // Without a handler (no UI) the report is only logged.
            var answer = Notifications.ReportError?.Invoke(e.Message, report);
            if (answer?.Item1 != true || string.IsNullOrEmpty(Configuration.supportMail))
            {
                return;
            }

            try
            {
                var body = string.IsNullOrWhiteSpace(answer.Item2) ? report : answer.Item2 + Environment.NewLine + Environment.NewLine + report;
                Process.Start("mailto:" + Configuration.supportMail + "?subject=" + Uri.EscapeDataString(Assets.ApplicationName + " " + tag) + "&body=" + Uri.EscapeDataString(body));
            }
            catch (Exception mailException)
            {
                logger.Error("Unable to send the error report.", mailException);
            }
        }
    }
}
