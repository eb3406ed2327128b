/*
 * Envelope of each broker message: Method selects the kind of message, and the generic form adds
 * the typed data.
 */
using Newtonsoft.Json;

namespace Terminal.Sdk.Models
{
    public class TerminalMessage
    {
        [JsonProperty("method")]
        public string? Method { get; set; }
    }
    
    public class TerminalMessage<TData>
        : TerminalMessage
        where TData: class
    {
        [JsonProperty("data")]
        public TData Data { get; set; }
    }
}
