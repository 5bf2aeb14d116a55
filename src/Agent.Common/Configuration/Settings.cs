namespace Agent.Common.Configuration;

/// <summary>
/// The agent's configuration root. Buffer binds to BufferOptions and Logging binds to
/// LoggingOptions.
/// </summary>
public class Settings
{
    /// <summary>
    /// Базовый путь API
    /// </summary>
    public string BaseUri { get; set; } = string.Empty;

    /// <summary>
    /// Токен загруженного в систематор сервера приложения
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>
    /// Путь до каталога хранения файлов агента
    /// </summary>
    public string FileStorage { get; set; } = string.Empty;
    
    /// <summary>
    /// Таймаут выполнения скрипта
    /// </summary>
    public int Timeout { get; set; } = 100;
    
    /// <summary>
    /// Autoload is off unless it is configured.
    /// </summary>
    public Plugins Plugins { get; set; } = new();

    /// <summary>
    /// Конфиги загруженные с сервера
    /// </summary>
    public WorkConfigs WorkConfigs { get; set; } = new();

    /// <summary>
    /// Настройки подключения агента к систематору
    /// </summary>
    public Connection Connection { get; set; } = new();

    /// <summary>
    /// Настройки агента
    /// </summary>
    public Agent Agent { get; set; } = new();

    /// <summary>
    /// Настройки буферизации
    /// </summary>
    public BufferOptions Buffer { get; set; } = new();
    
    /// <summary>
    /// Настройки логирования
    /// </summary>
    public LoggingOptions Logging { get; set; } = new();
}

/// <summary>
/// Name and Description are null unless configured.
/// </summary>
public class Agent
{
    /// <summary>
    /// Имя агента
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Описание агента
    /// </summary>
    public string Description { get; set; }
    
    /// <summary>
    /// Кол-во слотов
    /// </summary>
    public int SlotsCount { get; set; } = AppConstants.Defaults.AgentSlotsCount;

    /// <summary>
    /// Метки (теги) агента
    /// </summary>
    public IEnumerable<string> Labels { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Timeout and RetryCount default to constants. The TimeSpan values bind from strings such as
/// 00:00:30.
/// </summary>
public class Connection
{
    /// <summary>
    /// Таймаут подключения к переодическому сервису
    /// </summary>
    public int Timeout { get; set; } = AppConstants.Defaults.ConnectionTimeout;

    /// <summary>
    /// Кол-во попыток переподключения к переодическому сервису
    /// </summary>
    public int RetryCount { get; set; } = AppConstants.Defaults.ConnectionRetryCount;

    /// <summary>
    /// Максимальное время для ожидания сообщения или пинга с сервера.
    /// </summary>
    public TimeSpan ServerTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Интервал отправки сообщения о состоянии подключения
    /// </summary>
    public TimeSpan KeepAliveInterval { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Таймаут рукопожатия соединения
    /// </summary>
    public TimeSpan HandshakeTimeout { get; set; } = TimeSpan.FromSeconds(15);
}

public class Plugins
{
    /// <summary>
    /// Автозагрузка плагинов при запуске приложения
    /// </summary>
    public bool Autoload { get; set; }

    /// <summary>
    /// Путь до каталога с dll плагинами
    /// </summary>
    public string CSharpPath { get; set; } = AppConstants.Defaults.DllPluginsPath;
}

/// <summary>
/// Path is null unless configured.
/// </summary>
public class WorkConfigs
{
    /// <summary>
    /// Путь до директории хранения конфигов
    /// </summary>
    public string Path { get; set; }
}

/// <summary>
/// BufferPath is null unless configured, and LoadBacklog then reads nothing. Both size limits are
/// in bytes and are compared with summed file lengths. MaxChunksInMemory counts open chunks plus
/// closed in-memory chunks.
/// </summary>
public class BufferOptions
{
    /// <summary>
    /// Каталог для хранения файлов буфера.
    /// </summary>
    public string BufferPath { get; set; }

    /// <summary>
    /// Максимальный суммарный размер файлового хранилища (байт).
    /// </summary>
    public long BufferTotalLimitSize { get; set; } = AppConstants.Defaults.BufferTotalLimitSize;

    /// <summary>
    /// Периодичность сброса чанка даже если он не заполнен.
    /// </summary>
    public TimeSpan FlushTime { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Максимальное число одновременно открытых in-memory чанков.
    /// </summary>
    public int MaxChunksInMemory { get; set; } = 128;
    
    /// <summary>
    /// Максимальный суммарный размер чанков (в байтах), который можно хранить в памяти во время загрузки бэклога при запуске агента.
    /// </summary>
    public long BacklogMemoryLimit { get; set; } = AppConstants.Defaults.BacklogMemoryLimit;
}

public class LoggingOptions
{
    /// <summary>
    /// Включить/выключить логирование
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Интервал отправки логов на сервер
    /// </summary>
    public TimeSpan SendInterval { get; set; } = TimeSpan.FromSeconds(5);
}
