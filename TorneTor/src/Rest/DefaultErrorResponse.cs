using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TorneTor.Rest
{
    /// <summary>
    /// The body of an error answer: {"code": int|null, "message": string, "data": any}.
    /// </summary>
    public class DefaultErrorResponse
    {
        public int? Code { get; set; }

        public string Message { get; set; }

        public JToken Data { get; set; }

        /// <summary>
        /// Null when the answer carried no data.
        /// </summary>
        public T GetData<T>()
        {
            return Data == null ? default(T) : Data.ToObject<T>();
        }
    }
}
