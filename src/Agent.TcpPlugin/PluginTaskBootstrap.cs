using Agent.TcpPlugin.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Ixtalor.Plugins.Abstractions;
using Ixtalor.Plugins.Abstractions.Models;

namespace Agent.TcpPlugin;

/// <summary>
/// Класс, выполняющий регистрацию задачи, реализующей плагин.
/// </summary>
public class PluginTaskBootstrap : IPluginTaskBootstrap
{
    /// <summary>
    /// Name and Command feed PluginTask, which builds a new instance on every read.
    /// </summary>
    private const string Name = "Tcp";
    /// <summary>
    /// The strategy type given there is registered as transient, so each resolution yields a fresh
    /// PluginTaskStrategy.
    /// </summary>
    private const string Command = "tcp";
    
    /// <summary>
    /// Свойство, описывающее задачу плагина.
    /// </summary>
    public PluginTask PluginTask => new(Name, Command, typeof(PluginTaskStrategy));

    /// <summary>
    /// Метод регистрации дополнительных зависимостей плагина.
    /// </summary>
    /// <param name="services">Коллекция сервисов.</param>
    /// <param name="configuration">Конфигурация.</param>
    public void RegisterServiceProvider(IServiceCollection services, IConfiguration configuration) =>
        services.AddTransient<PluginTaskStrategy>();
}
