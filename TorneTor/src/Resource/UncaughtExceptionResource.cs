/*
 * Routes exceptions that reach the top level. A cryptographic failure shows the invalid-key dialog
 * at most once per instance. A SQLite disk-full error shows the out-of-disk-space dialog with the
 * database path. Anything else goes to error reporting under the uncaught-exception tag.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using TorneTor.CommunicationService;
using TorneTor.CommunicationService.Model;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using Ninject;

namespace TorneTor.Resource
{
    public class UncaughtExceptionResource
    {
        private readonly ErrorReportingResource errorReportingResource;

        // Use int here because of Interlocked.CompareExchange
        private int invalidKeyExceptionShown;

        [Inject]
        public UncaughtExceptionResource(ErrorReportingResource errorReportingResource)
        {
            this.errorReportingResource = errorReportingResource;
        }

        public void HandleException(Exception e)
        {
            if (e is CryptographicException)
            {
                // CompareExchange sets the flag from 0 to 1 atomically, so only the first caller,
                // even across threads, sees 0 and shows the dialog; later cryptographic exceptions
                // are dropped without reporting.
                if (Interlocked.CompareExchange(ref this.invalidKeyExceptionShown, 1, 0) == 0)
                {
                    Notifications.ShowInvalidKeyDialog?.Invoke();
                }
                return;
            }

            // Both the exception and its innermost cause are tested, so a wrapped SQLite error is
            // still recognised.
            if (IsOutOfDiskSpaceException(e) || IsOutOfDiskSpaceException(e.GetBaseException()))
            {
                    Notifications.ShowOutOfDiskspaceDialog.Invoke(DataPathUtils.DatabasePath);
                return;
            }

                this.errorReportingResource?.ReportError(ErrorReportTag.UncaughtException, e);
        }

        private static bool IsOutOfDiskSpaceException(Exception e)
        {
            return e is System.Data.SQLite.SQLiteException && e.Message.IndexOf("database or disk is full", StringComparison.OrdinalIgnoreCase) > -1;
        }
    }
}
