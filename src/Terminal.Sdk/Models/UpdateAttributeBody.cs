/*
 * Key-value attribute that the terminal reports to the server when it connects.
 */
using Newtonsoft.Json;

namespace Terminal.Sdk.Models
{
    public class UpdateAttributeBody
    {
        [JsonProperty("key")]
        public string Key { get; set; } = string.Empty;
        
        [JsonProperty("value")]
        public string Value { get; set; } = string.Empty;
    }
}
