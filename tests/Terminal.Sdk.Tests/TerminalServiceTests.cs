// Tests of TerminalService against the running broker and the terminal server stand-in (bash stubs/start.sh).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using Serilog;
using Terminal.Sdk.Models;
using Terminal.Sdk.Services;
using Xunit;

namespace Terminal.Sdk.Tests
{
    /// <summary>
    /// xUnit builds a new instance of this class for each test, so every test gets a fresh
    /// TerminalId and therefore its own TerminalService and its own queue.
    /// </summary>
    public class TerminalServiceTests
    {
        private const string Server = "http://127.0.0.1:5341";
        /// <summary>
        /// Bounds both the WaitAsync calls and the polling in WaitUntilAsync.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
        private readonly HttpClient _client = new();
        private readonly TerminalSdkSettings _settings = new()
                                                         {
                                                             Server = Server,
                                                             TerminalId = Guid.NewGuid(),
                                                             ComponentKey = "tests",
                                                             Attributes = new Dictionary<string, string> { ["version"] = "1.0" }
                                                         };
        private readonly TerminalService _service;

        private string QueueName => $"{_settings.TerminalId}-{_settings.ComponentKey}";

        public TerminalServiceTests()
        {
            // No test calls a connect method, so ConnectConsumesTheComponentQueue passes only if
            // the service starts consuming on its own after construction.
            _service = new TerminalService(new LoggerConfiguration().CreateLogger(), _settings);
        }

        #region Methods

        [Fact]
        public async Task ConnectConsumesTheComponentQueue()
        {
            using var connection = new ConnectionFactory().CreateConnection();
            using var channel = connection.CreateModel();

            // Declaring with the same arguments as the service is a no-op that returns the current
            // consumer count. It is polled because the consumer may attach after the constructor
            // returns.
            Assert.True(await WaitUntilAsync(() => Task.FromResult(channel.QueueDeclare(QueueName, true, false, true, null).ConsumerCount == 1)));
        }

        [Fact]
        public async Task UpdatedConfigComesBackToTheConfigHandler()
        {
            var received = new TaskCompletionSource<TestData>();
            _service.OnConfigUpdated<TestData>(config => received.TrySetResult(config));

            // A non-JSON message is queued ahead of the config, so the test also requires the
            // service to keep consuming after a message it cannot parse.
            Publish("not json");
            await _service.UpdateConfigAsync(new TestData { Text = "config" });

            Assert.Equal("config", (await received.Task.WaitAsync(Timeout)).Text);
        }

        [Fact]
        public async Task OnlyTasksOfTheSubscribedMethodReachTheHandler()
        {
            var received = new ConcurrentQueue<TerminalTask<TestData>>();
            var otherReceived = new TaskCompletionSource();
            _service.OnTaskCreated<TestData>("echo", received.Enqueue);
            _service.OnTaskCreated<TestData>("other", _ => otherReceived.TrySetResult());

            // "other" is created first, and waiting for its handler below does not guarantee the
            // echo task has arrived, hence the extra poll. Assert.Single then checks that the
            // "other" task never reached the echo handler.
            await CreateTaskAsync("other");
            var taskId = await CreateTaskAsync("echo");

            await otherReceived.Task.WaitAsync(Timeout);
            Assert.True(await WaitUntilAsync(() => Task.FromResult(!received.IsEmpty)));
            var task = Assert.Single(received);
            Assert.Equal(taskId, task.Id);
            // CreateTaskAsync sets the payload's Text to the method name, so this is "echo".
            Assert.Equal("echo", task.Payload.Text);
        }

        [Fact]
        public async Task TaskCompleteReportsStatusAndResult()
        {
            var taskId = await CreateTaskAsync("echo");

            await _service.TaskCompleteAsync(taskId, TerminalTaskStatus.Success, new TestData { Text = "done" });

            var task = await GetTaskAsync(taskId);
            Assert.Equal(1, task["status"]!.Value<int>());
            Assert.Equal("done", task["result"]!["Text"]!.Value<string>());
            await Assert.ThrowsAsync<HttpRequestException>(() => _service.TaskCompleteAsync(Guid.NewGuid(), TerminalTaskStatus.Success, new TestData()));
        }

        [Fact]
        public async Task HandlerThatThrowsLeavesTheTaskFailed()
        {
            _service.OnTaskCreated<TestData>("fail", _ => throw new InvalidOperationException("broken"));

            // Two bad messages come first: one without data, and one whose payload is a string
            // rather than a TestData object. The real task created after them must still be
            // handled.
            Publish("{\"method\":\"create_task\"}");
            Publish($"{{\"method\":\"create_task\",\"data\":{{\"id\":\"{Guid.NewGuid()}\",\"method\":\"fail\",\"payload\":\"text\"}}}}");
            var taskId = await CreateTaskAsync("fail");

            // Status 2 is expected once the handler throws, and the exception's Message becomes
            // the result. It is polled because the service reports asynchronously.
            Assert.True(await WaitUntilAsync(async () => (await GetTaskAsync(taskId))["status"]!.Value<int>() == 2));
            Assert.Equal("broken", (await GetTaskAsync(taskId))["result"]!["Message"]!.Value<string>());
        }

        private async Task<Guid> CreateTaskAsync(string method)
        {
            var body = JsonConvert.SerializeObject(new { method, payload = new TestData { Text = method } });
            var url = $"{Server}/api/v1/terminals/{_settings.TerminalId}/components/{_settings.ComponentKey}/tasks";
            using var response = await _client.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
            return JObject.Parse(await response.Content.ReadAsStringAsync())["id"]!.ToObject<Guid>();
        }

        /// <summary>
        /// Opens a new connection per message and declares the queue with the service's arguments,
        /// so the declare cannot conflict. The raw bytes go to the default exchange, which routes
        /// by queue name.
        /// </summary>
        private void Publish(string message)
        {
            using var connection = new ConnectionFactory().CreateConnection();
            using var channel = connection.CreateModel();
            channel.QueueDeclare(QueueName, true, false, true, null);
            channel.BasicPublish("", QueueName, null, Encoding.UTF8.GetBytes(message));
        }

        private async Task<JObject> GetTaskAsync(Guid taskId)
        {
            return JObject.Parse(await _client.GetStringAsync($"{Server}/api/v1/tasks/{taskId}"));
        }

        /// <summary>
        /// The condition is checked before the deadline test, so with a 15 s timeout it runs about
        /// 150 times at 100 ms intervals, and it returns false at most one delay past the deadline.
        /// </summary>
        private static async Task<bool> WaitUntilAsync(Func<Task<bool>> condition)
        {
            var deadline = DateTime.UtcNow + Timeout;

            while (!await condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }

                await Task.Delay(100);
            }

            return true;
        }

        #endregion

        public class TestData
        {
            public string Text { get; set; } = string.Empty;
        }
    }
}
