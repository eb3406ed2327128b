// Stand-in for the terminal server: keeps configs and tasks in memory and publishes to the components' RabbitMQ queues.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using RabbitMQ.Client;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://127.0.0.1:5341");
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();

var rabbitMq = new RabbitMqConfig(app.Configuration["RabbitMq:Host"] ?? "localhost",
                                  int.Parse(app.Configuration["RabbitMq:Port"] ?? "5672"),
                                  app.Configuration["RabbitMq:User"] ?? "guest",
                                  app.Configuration["RabbitMq:Password"] ?? "guest",
                                  app.Configuration["RabbitMq:Vhost"] ?? "/");
var factory = new ConnectionFactory
              {
                  HostName = rabbitMq.Host,
                  Port = rabbitMq.Port,
                  UserName = rabbitMq.User,
                  Password = rabbitMq.Password,
                  VirtualHost = rabbitMq.Vhost
              };
using var connection = factory.CreateConnection();
using var channel = connection.CreateModel();
var configs = new ConcurrentDictionary<(Guid, string), StoredConfig>();
var tasks = new ConcurrentDictionary<Guid, StoredTask>();

void Publish(string queueName, string method, object data)
{
    lock (channel)
    {
        channel.QueueDeclare(queueName, true, false, true, null);
        channel.BasicPublish("", queueName, null, JsonSerializer.SerializeToUtf8Bytes(new { method, data }));
    }
}

app.Use(async (context, next) =>
{
    context.Request.EnableBuffering();
    var body = await new StreamReader(context.Request.Body, leaveOpen: true).ReadToEndAsync();
    context.Request.Body.Position = 0;
    Console.WriteLine($"{context.Request.Method} {context.Request.Path} {body}");
    await next();
});

app.MapPut("/api/v1/terminals/{terminalId:guid}/components/{componentKey}/connect", (Guid terminalId, string componentKey) =>
    new
    {
        id = Guid.NewGuid(),
        rabbit_mq_config = rabbitMq,
        config = configs.GetValueOrDefault((terminalId, componentKey))
    });

app.MapPut("/api/v1/terminals/{terminalId:guid}/configs", (Guid terminalId, ConfigBody[] body) =>
{
    foreach (var item in body)
    {
        configs[(terminalId, item.Key)] = new StoredConfig(terminalId, item.Key, item.Data, DateTimeOffset.UtcNow);
        Publish($"{terminalId}-{item.Key}", "update_config", new { key = item.Key, data = item.Data });
    }

    return Results.Ok();
});

app.MapPost("/api/v1/terminals/{terminalId:guid}/components/{componentKey}/tasks", (Guid terminalId, string componentKey, TaskBody body) =>
{
    var task = new StoredTask
               {
                   Id = Guid.NewGuid(),
                   Method = body.Method
               };
    tasks[task.Id] = task;
    Publish($"{terminalId}-{componentKey}", "create_task", new { id = task.Id, method = task.Method, payload = body.Payload });
    return new { id = task.Id };
});

app.MapPut("/api/v1/tasks/{taskId:guid}", (Guid taskId, CompleteBody body) =>
{
    if (!tasks.TryGetValue(taskId, out var task))
    {
        return Results.NotFound();
    }

    task.Status = body.Status;
    task.Result = body.Result;
    return Results.Ok();
});

app.MapGet("/api/v1/tasks/{taskId:guid}", (Guid taskId) =>
    tasks.TryGetValue(taskId, out var task) ? Results.Ok(task) : Results.NotFound());

app.Run();

record RabbitMqConfig(string Host, int Port, string User, string Password, string Vhost);

record ConfigBody(string Key, JsonNode? Data);

record StoredConfig(Guid TerminalId, string Key, JsonNode? Data, DateTimeOffset UpdatedAt);

record TaskBody(string Method, JsonNode? Payload);

record CompleteBody(int Status, JsonNode? Result);

class StoredTask
{
    public Guid Id { get; set; }
    public string Method { get; set; } = string.Empty;
    public int Status { get; set; }
    public JsonNode? Result { get; set; }
}
