/*
 * Builds outgoing requests as single-line JSON objects on a shared wrapper and reads fields back
 * from incoming objects. The readers never throw for a missing key: text gives empty, number gives
 * null, and flag gives false.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Device.Qolsys
{
    /// <summary>
    /// JSON wire messages for the Qolsys panel.
    ///
    /// Outgoing messages (<see cref="summary"/>, <see cref="arming"/> and
    /// <see cref="alarm"/>) are sent over the TCP client as a token-wrapped JSON
    /// payload carrying action, token, namespace, timeout and requestId.
    /// The remaining helpers read values back from the JSON payloads pushed by the panel.
    /// </summary>
    public static class QolsysMessage
    {
        /// <summary>Builds the common request wrapper (action, token, namespace, timeout, requestId).</summary>
        private static JObject request(string action, string token)
        {
            var o = new JObject();
            o.Add("action", action);
            // A null token is sent as an empty string; the other wrapper fields are fixed for
            // every request.
            o.Add("token", token ?? string.Empty);
            o.Add("namespace", "com.qolsys.interactive");
            o.Add("timeout", "20000");
            o.Add("requestId", 0);
            return o;
        }

        /// <summary>
        /// Full summary handshake used to validate the descriptor token.
        /// </summary>
        public static string summary(string token)
        {
            var o = request("presentToken", token);
            o["type"] = "summary";
            // Formatting.None keeps the whole request on one line, which the newline framing
            // needs.
            return o.ToString(Formatting.None);
        }
        /// <summary>Arm/disarm/in-door request for a single partition.</summary>
        public static string arming(string token, int partition, string arming, string code, int? delay, bool bypass)
        {
            var o = request("PartitionUpdate", token);
            o["event"] = arming;
            o["partitionId"] = partition;
            // usercode is sent only when it is non-empty, delay only when it has a value, and
            // bypass only when true, as the string "true".
            if (!string.IsNullOrEmpty(code)) o["usercode"] = code;
            if (delay.HasValue) o["delay"] = delay.Value;
            if (bypass) o["bypass"] = "true";
            return o.ToString(Formatting.None);
        }
        /// <summary>Alarm trigger request (panic/medical/fire/police/etc.) for a single partition.</summary>
        public static string alarm(string token, int partition, string type)
        {
            var o = request("alarm", token);
            o["type"] = type;
            o["partitionId"] = partition;
            return o.ToString(Formatting.None);
        }

        /// <summary>Text property of a JObject, or empty when missing.</summary>
        public static string text(JObject o, string key)
        {
            JToken t = o?[key];
            // An explicit JSON null is treated as missing; other tokens are converted with
            // ToString, so the number 5 gives "5".
            return t != null && t.Type != JTokenType.Null ? t.ToString() : string.Empty;
        }
        
        /// <summary>Int property of a JObject.</summary>
        public static int? number(JObject o, string key)
        {
            // For example, "12" gives 12, while an empty value, "abc" or "1.5" gives null.
            return int.TryParse(text(o, key), out int v) ? v : null;
        }
        
        /// <summary>True-style flag property (case-insensitive "true").</summary>
        public static bool flag(JObject o, string key)
        {
            // For example, true, "True" and "TRUE" give true; any other value gives false.
            return text(o, key).Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
