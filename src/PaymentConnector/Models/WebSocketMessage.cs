/*
 * Defines the JSON shape of a WebSocket message, an action name plus a nested transaction under
 * the "message" key, mapped by Newtonsoft.Json through the attribute names.
 */
using Newtonsoft.Json;

namespace DraveNex.Models
{
    public class WebSocketMessage
    {
        [JsonProperty("action")]
        public string Action { get; set; }
        [JsonProperty("message")]
        public TransactionMessage Transaction { get; set; }
    }

    public class TransactionMessage
    {
        [JsonProperty("transactionType")]
        public string TransactionType { get; set; }
        /// <summary>
        /// Amount and timestamp are kept as raw strings, so deserialization does no numeric or date
        /// parsing.
        /// </summary>
        [JsonProperty("amount")]
        public string Amount { get; set; }
        [JsonProperty("currency")]
        public string Currency { get; set; }
        [JsonProperty("transactionID")]
        public string TransactionID { get; set; }
        [JsonProperty("timeStamp")]
        public string TimeStamp { get; set; }
        [JsonProperty("serialNo")]
        public string SerialNo { get; set; }
        [JsonProperty("language")]
        public string Language { get; set; }
        /// <summary>
        /// When "test" is absent from the JSON this keeps its default of false.
        /// </summary>
        [JsonProperty("test")]
        public bool Test { get; set; }
    }
}
