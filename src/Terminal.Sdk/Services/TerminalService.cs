/*
 * Connects a terminal component to its server and message broker, and hands incoming messages to
 * typed handlers. On construction it calls the server's connect endpoint in the background, uses
 * the returned credentials to consume a per-component RabbitMQ queue, and pushes each received
 * message text into a shared Subject. OnConfigUpdated and OnTaskCreated each add a filtering,
 * deserializing subscription to that Subject, so each subscriber parses every message on its own.
 * Task results and configuration go back to the server as HTTP PUT requests from TaskCompleteAsync
 * and UpdateConfigAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;
using Terminal.Sdk.Interfaces;
using Terminal.Sdk.Models;

namespace Terminal.Sdk.Services
{
    public sealed class TerminalService : ITerminalService
    {
        private readonly ILogger _logger;
        private readonly TerminalSdkSettings _settings;
        /// <summary>
        /// Hot stream of raw message texts, fed by OnReceived. A plain Subject keeps no history, so
        /// a handler that subscribes late misses the messages received before it.
        /// </summary>
        private readonly Subject<string> _received;
        /// <summary>
        /// Connection, channel and consumer are set by the background start-up task, so they stay
        /// null until that task has reached them.
        /// </summary>
        private IConnection _connection = null!;
        private IModel _channel = null!;
        private EventingBasicConsumer _consumer = null!;

        
        public TerminalService(ILogger logger, TerminalSdkSettings settings)
        {
            _logger = logger;
            _settings = settings;
            _received = new Subject<string>();
            
            // Start-up is not awaited, so the constructor returns before the broker is connected.
            // Any failure, such as an HTTP error or bad credentials, is only logged, and then no
            // messages arrive.
            Task.Run(async () =>
            {
                try
                {
                    var terminalId = _settings.TerminalId;
                    var componentKey = _settings.ComponentKey;
                    // Queue name joins the terminal id and the component key; for example, the
                    // component key scanner gives "<TerminalId>-scanner".
                    var queueName = $"{terminalId}-{componentKey}";
                    var connect = await ConnectAsync(terminalId, componentKey);
                    var factory = new ConnectionFactory
                                  {
                                      HostName = connect.RabbitMqConfig.Host,
                                      VirtualHost = connect.RabbitMqConfig.Vhost,
                                      Port = connect.RabbitMqConfig.Port,
                                      UserName = connect.RabbitMqConfig.User,
                                      Password = connect.RabbitMqConfig.Password
                                  };

                    _connection = factory.CreateConnection();
                    _channel = _connection.CreateModel();
                    // Declares a durable, non-exclusive, auto-delete queue: it survives broker
                    // restarts but is removed once its last consumer goes away.
                    _channel.QueueDeclare(queueName, true, false, true, null);
                    _consumer = new EventingBasicConsumer(_channel);
                    _consumer.Received += OnReceived;
                    // autoAck is false, so each delivery stays unacknowledged until OnReceived
                    // calls BasicAck.
                    _channel.BasicConsume(queueName, false, _consumer);
                }
                catch (Exception e)
                {
                    _logger.Error(e, e.Message);
                }
            });
            
            
        }

        #region Methods

        /// <summary>
        /// Подписка на обновление конфигурации
        /// </summary>
        /// <param name="handler">Callback-обработчик входящего сообщения</param>
        /// <exception cref="ArgumentNullException"><paramref name="handler"/> is null.</exception>
        /// <exception cref="ObjectDisposedException">The created observable has been disposed.</exception>
        public void OnConfigUpdated<TConfig>(Action<TConfig> handler)
            where TConfig : class
        {
            // Expects messages like {"method":"update_config","data":{"key":...,"data":{...}}} and
            // passes the inner data, typed as TConfig, to the handler. Retry resubscribes to the
            // Subject after an error, such as a message that fails to parse, so one bad message
            // does not end the subscription.
            _received
                .AsObservable()
                .Where(text => JsonConvert.DeserializeObject<TerminalMessage>(text)!.Method == "update_config")
                .Select(text => JsonConvert.DeserializeObject<TerminalMessage<UpdateConfig<TConfig>>>(text)!.Data.Data)
                .Retry()
                .Subscribe(handler);
        }

        /// <summary>
        /// Подписка на создание задачи
        /// </summary>
        /// <param name="methodName">Имя метода</param>
        /// <param name="handler">Callback-обработчик входящего сообщения</param>
        /// <typeparam name="TPayload">Класс описывает входящие данные от подключия</typeparam>
        /// <exception cref="ArgumentNullException"><paramref name="handler"/> is null.</exception>
        /// <exception cref="ObjectDisposedException">The created observable has been disposed.</exception>
        public void OnTaskCreated<TPayload>(string methodName, Action<TerminalTask<TPayload>> handler)
            where TPayload : class
        {
            // Matches messages like
            // {"method":"create_task","data":{"id":...,"method":"print","payload":{...}}} whose
            // data.method equals methodName. This lets several OnTaskCreated calls with different
            // names share one queue.
            _received
                .AsObservable()
                .Where(text => JsonConvert.DeserializeObject<TerminalMessage>(text)!.Method == "create_task")
                .Where(text => JsonConvert.DeserializeObject<TerminalMessage<TerminalTask>>(text)!.Data.Method == methodName)
                .Retry()
                .Subscribe(async text =>
                {
                    // The id is read first with the untyped TerminalTask, so that a failure to
                    // parse the payload can still be reported against the right task.
                    var taskId = JsonConvert.DeserializeObject<TerminalMessage<TerminalTask>>(text)!.Data.Id;

                    try
                    {
                        var data = JsonConvert.DeserializeObject<TerminalMessage<TerminalTask<TPayload>>>(text)!.Data;
                        // The handler runs on the thread pool so that a slow handler does not hold
                        // up the consumer thread. A handler that returns normally reports nothing,
                        // so it must call TaskCompleteAsync itself.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                handler(data);
                            }
                            catch (Exception e)
                            {
                                _logger.Error(e, e.Message);
                                // A handler exception marks the task Failed, with the exception as
                                // the result.
                                await TaskFailedAsync(taskId, e);
                            }
                        });
                    }
                    catch(Exception e)
                    {
                        // Reached when the message does not deserialize into TPayload; the task is
                        // then reported as Failed.
                        _logger.Error(e, e.Message);
                        await TaskFailedAsync(taskId, e);
                    }
                });
        }

        /// <summary>
        /// Отмечает задачу как выполняемую
        /// </summary>
        /// <param name="taskId">Идентификатор задачи</param>
        /// <param name="terminalTaskStatus">Статус завершения задачи</param>
        /// <param name="result">Результат выполнения</param>
        public async Task TaskCompleteAsync<TResult>(Guid taskId, TerminalTaskStatus terminalTaskStatus, TResult result)
            where TResult : class
        {
            // For Success this serializes as {"status":1,"result":{...}}, since Newtonsoft writes
            // enums as their numbers by default.
            var body = new CompleteTaskBody<TResult>
                       {
                           Status = terminalTaskStatus,
                           Result = result
                       };
            var url = $"{_settings.Server}/api/v1/tasks/{taskId}";
            using var client = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Put, url);
            using var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            request.Content = content;
            
            using var response = await client.SendAsync(request);
            // A non-success status code throws HttpRequestException to the caller; the response
            // body is read and discarded.
            response.EnsureSuccessStatusCode();
            await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Обновляет конфигурацию компонента
        /// </summary>
        /// <param name="config">Данные с конфигурацией</param>
        /// <typeparam name="TConfig"></typeparam>
        public async Task UpdateConfigAsync<TConfig>(TConfig config)
            where TConfig : class
        {
            // The endpoint takes a list, so the single config is wrapped, giving
            // [{"key":ComponentKey,"data":{...}}].
            var body = new List<UpdateConfig<TConfig>>
                       {
                           new()
                           {
                               Key = _settings.ComponentKey,
                               Data = config
                           },
                       };
            var url = $"{_settings.Server}/api/v1/terminals/{_settings.TerminalId}/configs";
            using var client = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Put, url);
            using var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            request.Content = content;
            
            using var response = await client.SendAsync(request);
            response.EnsureSuccessStatusCode();
            await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Отмечает задачу как проваленную; ошибка самого отчёта только пишется в лог
        /// </summary>
        /// <param name="taskId">Идентификатор задачи</param>
        /// <param name="error">Ошибка обработчика</param>
        private async Task TaskFailedAsync(Guid taskId, Exception error)
        {
            try
            {
                // The exception object itself is serialized as the result. Errors from this report
                // are logged and not rethrown, so the subscription code that calls this never sees
                // them.
                await TaskCompleteAsync(taskId, TerminalTaskStatus.Failed, error);
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        private UpdateAttributeBody[] GetUpdateAttributes()
        {
            // Drops entries with null values; for example, {model: A1, serial: null} yields only
            // model=A1.
            return _settings.Attributes
                            .Where(item => item.Value is not null)
                            .Select(item => new UpdateAttributeBody
                                            {
                                                Key = item.Key,
                                                Value = item.Value
                                            })
                            .ToArray();
        }

        /// <summary>
        /// Отмечает компонент как подключенный
        /// </summary>
        /// <param name="terminalId">Идентификатор терминала</param>
        /// <param name="componentName">Название компонента</param>
        /// <exception cref="HttpRequestException">Ошибка от сервера</exception>
        private async Task<ConnectDTO> ConnectAsync(Guid terminalId, string componentName)
        {
            // Called from the start-up task with the settings' ComponentKey as componentName. The
            // returned ConnectDTO supplies the broker credentials.
            var body = new ConnectBody
                       {
                           Attributes = GetUpdateAttributes(),
                       };
            var url = $"{_settings.Server}/api/v1/terminals/{terminalId}/components/{componentName}/connect";
            using var client = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Put, url);
            using var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            request.Content = content;
            
            using var response = await client.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var responseString = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<ConnectDTO>(responseString)!;
        }

        private void OnReceived(object? ch, BasicDeliverEventArgs ea)
        {
            var content = "";
            
            try
            {
                try
                {
                    // Body bytes are decoded as UTF-8 before being logged and pushed to
                    // subscribers.
                    content = Encoding.UTF8.GetString(ea.Body.ToArray());
                    _logger.Information("EventingBasicConsumer Received Content: {content}", content);
                    // Subscriber filters and config handlers run synchronously inside OnNext on
                    // this consumer thread; task handlers are handed off to the thread pool.
                    _received.OnNext(content);
                }
                catch (Exception e)
                {
                    // Catching here keeps a failing subscriber from blocking the acknowledgement
                    // below.
                    _logger.Error(e, e.Message);
                }
            
                // Every delivery is acknowledged, even when processing failed, so failed messages
                // are not redelivered.
                _channel.BasicAck(ea.DeliveryTag, false);
            }
            catch (Exception e)
            {
                // Catches errors from BasicAck itself, such as a closed channel, so they do not
                // escape into the consumer's event dispatch.
                _logger.Error(e, e.Message);
            }
        }

        #endregion
    }
}
