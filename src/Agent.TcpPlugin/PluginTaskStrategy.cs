/*
 * Listens on a TCP port and streams the received bytes into a buffer input until cancellation. Run
 * turns the task variables into Config, requires a stream key, builds settings whose record
 * handler is Parse, and then serves one client at a time. Parse adds the configured custom fields
 * to each record, reading the record as JSON or wrapping its text under "data".
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Agent.TcpPlugin.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixtalor.Plugins.Abstractions;
using Ixtalor.Plugins.Abstractions.Extensions;
using Ixtalor.Plugins.Abstractions.Models;
using Ixtalor.Plugins.Abstractions.Exceptions;
using Ixtalor.Plugins.Abstractions.Services;

namespace Agent.TcpPlugin;

/// <summary>
/// Класс, реализующий стратегию выполнения задачи пользовательского плагина.
/// </summary>
public class PluginTaskStrategy : IPluginTaskCallbackStrategy
{
    private const string JsonFormat = "json";
    private const string NoneFormat = "none";
    private const string JsonDataProperty = "data";
    
    private readonly ILogger<PluginTaskStrategy> _logger;
    private readonly DataBuffer _dataBuffer;

    /// <summary>
    /// Конструктор, инициализирующий необходимые параметры.
    /// </summary>
    /// <param name="proxyServiceProvider">Провайдер для получения требуемых зависимостей.</param>
    public PluginTaskStrategy(IProxyServiceProvider proxyServiceProvider)
    {
        _logger = proxyServiceProvider.GetRequiredService<ILogger<PluginTaskStrategy>>();
        _dataBuffer = proxyServiceProvider.GetRequiredService<DataBuffer>();
    }

    /// <summary>
    /// Метод, выполняющий задачу пользовательского плагина.
    /// </summary>
    /// <param name="variables">Словарь переменных.</param>
    /// <param name="securedVariables">Перечень ключей секурных переменных.</param>
    /// <param name="callback">Коллбэк для отправки сигнала агенту.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <exception cref="PluginNotConfiguredException">Не задан ключ потока.</exception>
    public async Task Run(IDictionary<string, object> variables,
        IEnumerable<string> securedVariables,
        Func<IDictionary<string, object>, Task<IDictionary<string, object>>> callback,
        CancellationToken cancellationToken)
    {
        var config = variables.ToConfig<Config>();
        
        // Whitespace-only keys are rejected as well, and the key is passed to the buffer settings
        // twice.
        if (string.IsNullOrWhiteSpace(config.StreamKey))
        {
            throw new PluginNotConfiguredException("Stream key is not defined.");
        }

        // Built before binding, so a settings failure leaves no port open.
        var bufferInputSettings = GetBufferInputSettings(config, callback);
        
        using var listener = new TcpListener(new IPEndPoint(config.Listen, config.Port));
        listener.Start();
        
        _logger.LogInformation("Listening on TCP port {Port}.", config.Port);
        
        // One pinned read buffer serves every connection, and BufferSize overrides ChunkSize, so
        // with BufferSize unset the buffer holds 32768 bytes by default.
        var buffer = new Memory<byte>(GC.AllocateArray<byte>(config.BufferSize ?? config.ChunkSize, pinned: true));
        using var bufferInput = _dataBuffer.InitInput(bufferInputSettings);
        
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                _logger.LogInformation("Waiting for TCP broadcast...");
                
                // The next client is accepted only after this stream ends or fails.
                using var client = await listener.AcceptTcpClientAsync(cancellationToken);
                using var stream = client.GetStream();
                
                var received = 0;
                while ((received = await stream.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    // Only the filled prefix is written, since the rest may still hold bytes from
                    // an earlier read; with received 100, bytes 0 to 99 go out.
                    await bufferInput.Write(buffer[..received], cancellationToken);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of this token stops the loop.
                break;
            }
            catch (Exception exception)
            {
                // Any other failure, such as a dropped connection, is logged and accepting
                // resumes.
                _logger.LogError(exception, "Error while listening TCP port.");
            }
        }

        listener.Stop();
    }

    private static BufferInputSettings GetBufferInputSettings(Config config,
        Func<IDictionary<string, object>, Task<IDictionary<string, object>>> callback)
    {
        // Serializing and reparsing turns CustomFields into one JsonObject shared by every record.
        var customFields = JsonNode
            .Parse(JsonSerializer.Serialize(config.CustomFields))?
            .AsObject();

        // Without BufferInputName the name is tcp.{TaskId}, for example tcp.7 for TaskId 7.
        return new BufferInputSettings(
            config.BufferInputName ?? $"tcp.{config.TaskId}",
            config.StreamKey,
            config.BufferType,
            config.Format)
        {
            Separator = GetSeparator(config.Separator),
            StreamKey = config.StreamKey,
            ChunkSize = config.ChunkSize,
            HandleRecord = record => Task.FromResult(Parse(record, config.Format, customFields)),
        };
    }

    private static byte[] Parse(byte[] data, string format, JsonObject? customFields)
    {
        // With no custom fields, records pass through unparsed.
        if (customFields is not { Count: > 0 })
        {
            return data;
        }
        
        // Unknown formats and a JSON null literal keep the original bytes, while a JSON value that
        // is not an object makes AsObject throw.
        var record = format switch
        {
            JsonFormat => JsonNode.Parse(data)?.AsObject(),
            NoneFormat => new JsonObject { [JsonDataProperty] = Encoding.UTF8.GetString(data) },
            _ => null,
        };

        if (record == null)
        {
            return data;
        }
        
        SetCustomFields(record, customFields);

        return JsonSerializer.SerializeToUtf8Bytes(record);
    }

    private static byte[] GetSeparator(string value)
    {
        // Regex.Unescape turns escape text such as backslash-n into a real newline before
        // encoding.
        return Encoding.UTF8.GetBytes(Regex.Unescape(value));
    }

    private static void SetCustomFields(JsonObject record, JsonObject customFields)
    {
        foreach (var field in customFields)
        {
            // Each value is reparsed because a JsonNode can have only one parent, so the shared
            // node cannot be attached to several records.
            var customField = field.Value == null
                ? null
                : JsonNode.Parse(field.Value.ToJsonString());
            
            // Fields already in the record win over custom fields.
            record.TryAdd(field.Key, customField);
        }
    }
}
