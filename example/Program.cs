// Example component: connects to the terminal server, prints its config and answers echo tasks.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Serilog;
using Terminal.Sdk.Models;
using Terminal.Sdk.Services;

namespace Example
{
    public static class Program
    {
        #region Methods

        /// <summary>
        /// Arguments are positional: args[0] replaces the server URL and args[1] the terminal id,
        /// and Guid.Parse throws a FormatException if args[1] is not a GUID.
        /// </summary>
        public static async Task Main(string[] args)
        {
            var settings = new TerminalSdkSettings
                           {
                               Server = args.Length > 0 ? args[0] : "http://127.0.0.1:5341",
                               TerminalId = args.Length > 1 ? Guid.Parse(args[1]) : Guid.Parse("7f1c2a4e-3b5d-4c6e-8f90-a1b2c3d4e5f6"),
                               ComponentKey = "example",
                               Attributes = new Dictionary<string, string>
                                            {
                                                ["version"] = "1.0.0",
                                                ["os"] = Environment.OSVersion.ToString()
                                            }
                           };
            var logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
            var service = new TerminalService(logger, settings);

            // Both handlers are registered before UpdateConfigAsync, so they are already in place
            // when the updated config comes back through the component's queue.
            service.OnConfigUpdated<ExampleConfig>(config => Console.WriteLine($"Config: greeting '{config.Greeting}'"));
            service.OnTaskCreated<object>("echo", async task =>
            {
                // The echo task reports Success with the received payload passed back unchanged as
                // its result, and only then prints the line below.
                await service.TaskCompleteAsync(task.Id, TerminalTaskStatus.Success, task.Payload);
                Console.WriteLine($"Task {task.Id} done");
            });
            await service.UpdateConfigAsync(new ExampleConfig { Greeting = "hello" });

            Console.WriteLine($"Terminal {settings.TerminalId}: press Enter or Ctrl+C to stop");
            // Main blocks here, and the handlers above keep working only until it returns and the
            // process ends.
            Console.ReadLine();
        }

        #endregion
    }

    public class ExampleConfig
    {
        public string Greeting { get; set; } = string.Empty;
    }
}
