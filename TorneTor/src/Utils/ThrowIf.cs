/*
 * Static guard helpers that throw when a property or argument is blank or null. The Property and
 * Argument versions of IsBlank differ only in their message.
 */
namespace TorneTor.Utils
{
    public static class ThrowIf
    {
        public static class Property
        {
            public static void IsBlank(object argument, string argumentName)
            {
                // The cast throws InvalidCastException for a value that is not a string. Null,
                // empty and whitespace-only values such as "  " all throw ArgumentException, not
                // ArgumentNullException.
                if (string.IsNullOrWhiteSpace((string) argument))
                {
                    throw new System.ArgumentException("Property '"+argumentName+"' is blank");
                }
            }
        }

        public static class Argument
        {
            public static void IsBlank(object argument, string argumentName)
            {
                if (string.IsNullOrWhiteSpace((string)argument))
                {
                    throw new System.ArgumentException("Argument '" + argumentName + "' is blank");
                }
            }

            public static void IsNull(object argument, string argumentName)
            {
                if (argument == null)
                {
                    // argumentName becomes the exception's ParamName.
                    throw new System.ArgumentNullException(argumentName);
                }
            }
        }
    }
}
