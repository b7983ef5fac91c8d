/*
 * Converts between the drive-type keys "network", "fixedDrive" and "removableDrive" and their
 * display texts from Messages, in both directions.
 */
using TorneTor.Localization;
using log4net;

namespace TorneTor.Utils
{
    public static class DriveTypeUtils
    {
        private static ILog logger = LogManager.GetLogger(typeof(DriveTypeUtils));

        public static string ConstantToMessage(string constant)
        {
            // Calling Equals on the literal means a null constant just fails each test instead of
            // throwing.
            if ("network".Equals(constant))
            {
                return Messages.DriveTypeNetwork;
            }
            if ("fixedDrive".Equals(constant))
            {
                return Messages.DriveTypeFixed;
            }
            if ("removableDrive".Equals(constant))
            {
                return Messages.DriveTypeRemovable;
            }

            // Unknown or null constants are logged as errors and fall back to the network text, so
            // a displayable string is always returned.
            logger.ErrorFormat("Got unknown Constant ('{0}') for drive type. Returning {1} as default.", constant, Messages.DriveTypeNetwork);
            return Messages.DriveTypeNetwork;
        }
        
        public static string MessageToConstant(string message)
        {
            // The match against each Messages text is exact and case-sensitive.
            if (Messages.DriveTypeNetwork.Equals(message))
            {
                return "network";
            }
            if (Messages.DriveTypeFixed.Equals(message))
            {
                return "fixedDrive";
            }
            if (Messages.DriveTypeRemovable.Equals(message))
            {
                return "removableDrive";
            }

            // Unmatched or null messages are logged and mapped to "network".
            logger.ErrorFormat("Got unknown message ('{0}') for drive type. Returning {1} as default  constant.", message, "network");
            return "network";
        }
    }
}
