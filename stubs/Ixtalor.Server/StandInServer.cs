// Stand-in for the servers the agent talks to (scheduler, collector, agents API, Consul); Program.cs says more.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Grpc.Core;
using Ixtalor.Cl.Models.StreamData.Grpc.Collector;
using Ixtalor.Core.Models.Agents.Api.Coordinators;
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Core.Models.Agents.Scheduler.AgentConfigs;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskHolders;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo;
using Ixtalor.Core.Models.Agents.Scheduler.Logs;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.SignalR;

namespace Ixtalor.Server;

/// <summary>
/// The stand-in server: HTTPS with a self-signed certificate made at start on 127.0.0.1:Port (5443;
/// HTTP/1.1 and HTTP/2, for the hub and gRPC), and plain HTTP on 127.0.0.1:ConsulPort (8500) for Consul.
/// </summary>
public static class StandInServer
{
    public const string SchedulerVersion = "1.1.0";
    public const string SystemCoordinatorKey = "system-coordinator-key";

    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var port = builder.Configuration.GetValue("Port", 5443);
        var consulPort = builder.Configuration.GetValue("ConsulPort", 8500);
        var certificate = CreateCertificate();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, port, x =>
            {
                x.Protocols = HttpProtocols.Http1AndHttp2;
                x.UseHttps(certificate);
            });
            kestrel.Listen(IPAddress.Loopback, consulPort);
        });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton<Collected>();
        builder.Services.AddGrpc();
        builder.Services.AddSignalR().AddJsonProtocol(x =>
            x.PayloadSerializerOptions.Converters.Add(new JsonStringEnumConverter()));

        var app = builder.Build();
        app.MapGrpcService<StreamDataCollector>();
        app.MapHub<SchedulerHub>("/api/pl/hubs/scheduler");
        MapScheduler(app);
        MapCollector(app);
        MapControl(app);
        MapConsul(app);
        app.Lifetime.ApplicationStarted.Register(() => Print("started", string.Join(" ", app.Urls)));
        return app;
    }

    public static void Print(string call, object? value)
        => Console.WriteLine($"[{call}] {(value as string ?? JsonSerializer.Serialize(value, JsonOptions))}");

    private static void MapScheduler(WebApplication app)
    {
        IResult Version(HttpContext context)
        {
            Print("version", context.Request.Path.Value);
            return Results.Json(new { version = SchedulerVersion });
        }

        app.MapGet("/api/public/pl/v1/agents/scheduler/version", Version);
        app.MapGet("/api/pl/agents/scheduler/version", Version);
        app.MapGet("/api/pl/agents/coordinators/system-key", (HttpContext context, Collected collected) =>
        {
            var entry = new { path = context.Request.Path.Value, userspace = context.Request.Headers["X-Smon-Userspace-Id"].ToString() };
            Print("system-key", entry);
            collected.Requests.Enqueue(entry);
            return Results.Json(new CoordinatorKeyViewModel { Key = SystemCoordinatorKey });
        });
    }

    private static void MapCollector(WebApplication app)
    {
        app.MapPost("/api/cl/stream-data/{streamKey}", async (string streamKey, HttpContext context, Collected collected) =>
        {
            var logs = await new StreamReader(context.Request.Body).ReadToEndAsync();
            var entry = new { streamKey, userspace = context.Request.Headers["X-Smon-Userspace-Id"].ToString(), logs };
            Print("stream-logs", entry);
            collected.Logs.Enqueue(entry);
        });
        app.MapPost("/api/cl/metrics/{streamKey}", async (string streamKey, HttpContext context, Collected collected) =>
        {
            using var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            var request = PrometheusGrpc.WriteRequest.Parser.ParseFrom(body.ToArray());
            var entry = new
            {
                streamKey,
                userspace = context.Request.Headers["X-Smon-Userspace-Id"].ToString(),
                series = request.Timeseries.Select(x => new
                {
                    labels = x.Labels.ToDictionary(l => l.Name, l => l.Value),
                    samples = x.Samples.Select(s => new { s.Value, s.Timestamp })
                })
            };
            Print("metrics", entry);
            collected.Metrics.Enqueue(entry);
        });
        app.Map("/sink/{**path}", async (HttpContext context, Collected collected) =>
        {
            var entry = new
            {
                method = context.Request.Method,
                path = context.Request.Path.Value,
                query = context.Request.QueryString.Value,
                headers = context.Request.Headers.ToDictionary(x => x.Key, x => x.Value.ToString()),
                body = await new StreamReader(context.Request.Body).ReadToEndAsync()
            };
            Print("api", entry);
            collected.Requests.Enqueue(entry);
        });
    }

    private static void MapControl(WebApplication app)
    {
        app.MapPost("/control/tasks", async (TaskRequest request, IHubContext<SchedulerHub> hub) =>
        {
            var taskEvent = new AgentTaskEvent
            {
                Id = Guid.NewGuid(),
                TaskInfo = new AgentTaskInfo
                {
                    Id = request.Id,
                    Name = request.Name,
                    Script = request.Script,
                    Variables = request.Variables ?? [],
                    UserspaceId = request.UserspaceId,
                    HolderInfo = new AgentTaskHolderInfo { Parameters = request.HolderParameters ?? new JsonObject() },
                    GlobalStorage = new AgentTaskGlobalStorage
                    {
                        Value = request.Timeout is { } timeout ? new JsonObject { ["timeout"] = timeout } : null
                    }
                }
            };
            Print("DoTask", taskEvent);
            await hub.Clients.All.SendAsync("DoTask", taskEvent);
            return Results.Json(new { id = taskEvent.Id });
        });
        app.MapPost("/control/tasks/{id:guid}/cancel", async (Guid id, IHubContext<SchedulerHub> hub) =>
        {
            Print("CancelTask", id);
            await hub.Clients.All.SendAsync("CancelTask", id);
        });
        app.MapGet("/control/tasks/{id:guid}", (Guid id, Collected collected)
            => collected.Results.TryGetValue(id, out var result) ? Results.Json(result, JsonOptions) : Results.NotFound());
        app.MapPost("/control/work-configs", async (List<WorkConfigInfo> configs, IHubContext<SchedulerHub> hub) =>
        {
            Print("UpdateWorkConfigs", configs);
            await hub.Clients.All.SendAsync("UpdateWorkConfigs", configs);
        });
        app.MapPost("/control/plugins/{folder}", async (string folder, IHubContext<SchedulerHub> hub) =>
        {
            Print("LoadPlugin", folder);
            await hub.Clients.All.SendAsync("LoadPlugin", folder);
        });
        app.MapGet("/control/collected", (Collected collected) => Results.Json(collected, JsonOptions));
    }

    private static void MapConsul(WebApplication app)
    {
        var store = new ConcurrentDictionary<string, string>();
        app.MapPut("/v1/kv/{**key}", async (string key, HttpContext context) =>
        {
            store[key] = await new StreamReader(context.Request.Body).ReadToEndAsync();
            Print("consul-put", key);
            return true;
        });
        // This GET always answers with the stored value as raw text, whether or not ?raw is given.
        // Consul without ?raw answers with a JSON array whose entries hold the value in base64.
        app.MapGet("/v1/kv/{**key}", (string key) =>
        {
            Print("consul-get", key);
            return store.TryGetValue(key, out var value) ? Results.Text(value, "application/json") : Results.NotFound();
        });
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}

/// <summary>
/// A task to send: its script, variables, holder parameters and timeout (seconds).
/// </summary>
public record TaskRequest(string Script, List<AgentTaskVariable>? Variables, JsonObject? HolderParameters,
    int? Timeout, long UserspaceId, long Id, string? Name);

/// <summary>
/// What reached the stand-in.
/// </summary>
public class Collected
{
    public ConcurrentDictionary<Guid, AgentTaskResultEvent> Results { get; } = new();
    public ConcurrentDictionary<Guid, AgentInfo> Agents { get; } = new();
    public ConcurrentQueue<AgentLogLine> AgentLogs { get; } = new();
    public ConcurrentQueue<object> Records { get; } = new();
    public ConcurrentQueue<object> Logs { get; } = new();
    public ConcurrentQueue<object> Metrics { get; } = new();
    public ConcurrentQueue<object> Requests { get; } = new();
}

public class SchedulerHub(Collected collected) : Hub
{
    public Guid Register(AgentInfo info)
    {
        var id = Guid.NewGuid();
        collected.Agents[id] = info;
        StandInServer.Print("Register", new { id, info });
        return id;
    }

    public void HandleTaskResult(AgentTaskResultEvent result)
    {
        collected.Results[result.TaskEventId] = result;
        StandInServer.Print("HandleTaskResult", result);
    }

    public void ReceiveLogs(List<AgentLog> logs)
    {
        foreach (var line in logs.SelectMany(x => x.OutputLines))
        {
            collected.AgentLogs.Enqueue(line);
            StandInServer.Print("ReceiveLogs", $"{line.Type} {line.TaskEventId} {line.Value}");
        }
    }
}

public class StreamDataCollector(Collected collected) : StreamDataCollectorService.StreamDataCollectorServiceBase
{
    public override Task<AggregateResponse> Aggregate(AggregateRequest request, ServerCallContext context)
    {
        var records = JsonNode.Parse(request.Records.Span)!.AsArray();
        foreach (var record in records)
        {
            var entry = new { streamKey = request.StreamKey, record = record?.DeepClone() };
            StandInServer.Print("stream-records", entry);
            collected.Records.Enqueue(entry);
        }

        return Task.FromResult(new AggregateResponse());
    }
}
