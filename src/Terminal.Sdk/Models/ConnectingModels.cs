/*
 * Request and response shapes for the connect call: the terminal sends its attributes and gets
 * back an id, message broker credentials and an optional stored configuration.
 */
using System;
using Newtonsoft.Json;

namespace Terminal.Sdk.Models
{
    public class ConnectBody
    {
        [JsonProperty("attributes")]
        public UpdateAttributeBody[] Attributes { get; set; } = null!;
    }

    /// <summary>
    /// Parsed from the connect response; of its members, TerminalService reads just RabbitMqConfig,
    /// to open the broker connection.
    /// </summary>
    public class ConnectDTO
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }
        
        [JsonProperty("rabbit_mq_config")]
        public RabbitMqConfig RabbitMqConfig { get; set; } = null!;
        
        [JsonProperty("config")]
        public ComponentConfig? Config { get; set; } = null!;
    }

    /// <summary>
    /// Broker connection settings, copied field by field into the RabbitMQ ConnectionFactory at
    /// start-up.
    /// </summary>
    public class RabbitMqConfig
    {
        [JsonProperty("port")]
        public int Port { get; set; }
        
        [JsonProperty("user")]
        public string User { get; set; } = string.Empty;
        
        [JsonProperty("password")]
        public string Password { get; set; } = string.Empty;
        
        [JsonProperty("vhost")]
        public string Vhost { get; set; } = string.Empty;
        
        [JsonProperty("host")]
        public string Host { get; set; } = string.Empty;
    }

    /// <summary>
    /// Configuration stored on the server. Data stays an untyped object, so callers must convert it
    /// themselves.
    /// </summary>
    public class ComponentConfig
    {
        [JsonProperty("terminal_id")]
        public Guid? TerminalId { get; set; }
        
        [JsonProperty("key")]
        public string? Key { get; set; }
        
        [JsonProperty("data")]
        public object? Data { get; set; }
        
        [JsonProperty("updated_at")]
        public DateTimeOffset? UpdatedAt { get; set; }
    }
}
