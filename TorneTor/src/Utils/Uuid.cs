using System;

namespace TorneTor.Utils
{
    public static class Uuid
    {
        /// <summary>
        /// A new random id in the 36-character form, for example "0f8fad5b-d9cb-469f-a165-70867728950e".
        /// </summary>
        public static string GenerateNew()
        {
            return Guid.NewGuid().ToString();
        }
    }
}
