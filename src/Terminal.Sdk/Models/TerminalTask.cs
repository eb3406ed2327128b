/*
 * Task as it arrives in a create_task message: an id and a method name, with the generic form
 * adding a typed payload.
 */
using System;
using Newtonsoft.Json;

namespace Terminal.Sdk.Models
{
    public class TerminalTask
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }
        
        [JsonProperty("method")]
        public string Method { get; set; } = string.Empty;
    }
    
    public class TerminalTask<TPayload>
       : TerminalTask
       where TPayload: class
    {
        [JsonProperty("payload")]
        public TPayload Payload { get; set; } = null!;
    }
}
