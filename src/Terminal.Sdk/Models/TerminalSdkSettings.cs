/*
 * Start-up settings: the server base address, terminal and component identity, and attributes sent
 * when connecting. Attributes with null values are skipped.
 */
using System;
using System.Collections.Generic;

namespace Terminal.Sdk.Models
{ 
    public class TerminalSdkSettings
    {
        public string Server { get; set; } = "http://203.0.113.10:5341";
        public Guid TerminalId { get; set; } = Guid.Empty;
        public string ComponentKey { get; set; } = string.Empty;
        public Dictionary<string, string> Attributes { get; set; } = null!;
    }
}
