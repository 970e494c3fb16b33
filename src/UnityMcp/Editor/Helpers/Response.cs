using Newtonsoft.Json.Linq;

namespace ZalveLia.UnityMcp.Editor.Helpers
{
    /// <summary>
    /// Builds the standard result objects that every tool returns.
    /// </summary>
    public static class Response
    {
        /// <summary>
        /// A successful result: success = true, its message and its data.
        /// </summary>
        public static object Success(string message, object data = null)
        {
            return new { success = true, message = message, data = data };
        }

        /// <summary>
        /// A failed result: success = false and the message under "error"; the data only when given.
        /// </summary>
        public static object Error(string message, object data = null)
        {
            if (data == null)
            {
                return new { success = false, error = message };
            }
            return new { success = false, error = message, data = data };
        }

        public static bool IsSuccess(object result)
        {
            return ReadSuccessFlag(result) == true;
        }

        public static bool IsError(object result)
        {
            return ReadSuccessFlag(result) == false;
        }

        /// <summary>
        /// The "success" flag of a result, or null when the result carries none.
        /// </summary>
        private static bool? ReadSuccessFlag(object result)
        {
            if (result == null)
            {
                return null;
            }
            JToken token = result as JToken ?? JToken.FromObject(result);
            return token is JObject obj && obj["success"]?.Type == JTokenType.Boolean ? (bool)obj["success"] : null;
        }
    }
}
