/*
 * Finds plugin bootstrap classes, gives each one its own service container, and wraps the results
 * as PluginInfo. LoadAssemblies first scans the host's runtime assemblies and marks those plugins
 * as system plugins. It then loads each subdirectory of the configured plugin path in its own load
 * context. Everything is handed to the plugin manager at once. Because the manager keeps the first
 * entry per command, a system plugin wins when a directory plugin uses the same command.
 * Blacklisted plugins are still recorded, but with an empty container.
 */
using System.Collections.Immutable;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixtalor.Plugins.Abstractions;
using Ixtalor.Plugins.Configuration;
using Ixtalor.Plugins.DependencyInjection;
using Ixtalor.Plugins.Services;

namespace Ixtalor.Plugins.Helpers;

public static class AssemblyHelper
{
    /// <summary>
    /// Loads system plugins and plugins from the plugin directory.
    /// </summary>
    /// <param name="builder">Plugin builder.</param>
    /// <param name="pluginManager">Plugin manager.</param>
    public static void LoadAssemblies(IPluginContextBuilder builder, IPluginManager pluginManager, ILogger? logger)
    {
        var plugins = new List<Models.PluginInfo>();

        var systemPlugins = LoadPlugins(builder, builder.RuntimeAssemblies, logger);
        systemPlugins.ForEach(plugin => plugin.System = true);
        plugins.AddRange(systemPlugins);

        // The manager receives nothing until both passes succeed. An exception from the system
        // pass leaves it empty.
        plugins.AddRange(LoadPluginAssemblies(builder, logger));

        if (logger != null)
        {
            logger.LogInformation("{Count} plugins were loaded.", plugins.Count(x => !x.Blacklisted));
        }
        else
        {
            Console.WriteLine("{0} plugins were loaded.", plugins.Count(x => !x.Blacklisted));
        }

        pluginManager.AddPlugins(plugins);
    }

    private static List<Models.PluginInfo> LoadPlugins(IPluginContextBuilder builder, IEnumerable<Assembly> assemblies, ILogger? logger)
    {
        var plugins = new List<Models.PluginInfo>();
        foreach (var pluginType in assemblies
            .SelectMany(x => x.ExportedTypes)
            .Where(x => typeof(IPluginTaskBootstrap).IsAssignableFrom(x) && x.IsClass)
            .ToList())
        {
            // This needs a public parameterless constructor. An exception here stops the scan of
            // every remaining assembly in this call.
            var plugin = Activator.CreateInstance(pluginType) as IPluginTaskBootstrap;
            if (plugin is null)
            {
                throw new Exception("Plugin was not loaded due to type mismatch.");
            }

            var pluginTask = plugin.PluginTask;
            var version = pluginType.Assembly.GetName().Version;
            
            // Each plugin gets a separate container, so services are never shared between plugins
            // unless they come from the shared hook.
            var serviceCollection = new ServiceCollection();

            if (builder.PluginOptions.Blacklist.Contains(pluginTask.Command))
            {
                if (logger != null)
                {
                    logger.LogWarning("[{Plugin} v{Version}] was not loaded. Reason: command is in blacklist.", pluginTask.Name, version);
                }
                else
                {
                    Console.WriteLine("[{0} v{1}] was not loaded. Reason: command is in blacklist.", pluginTask.Name, version);
                }
                
                // The entry is kept so that its command is taken and GetPluginByCommand can refuse
                // it. It is left out of the loaded count.
                plugins.Add(new Models.PluginInfo(pluginTask, version, serviceCollection.BuildServiceProvider())
                {
                    Blacklisted = true
                });
            
                continue;
            }

            // The shared hook runs before the plugin registers its own services. For
            // single-service resolution, a plugin's later registration of the same type wins.
            builder.ConfigurePluginServices?.Invoke(serviceCollection);
            
            plugin.RegisterServiceProvider(serviceCollection, builder.Configuration);

            if (logger != null)
            {
                logger.LogInformation("[{Plugin} v{Version}] was loaded.", pluginTask.Name, version);
            }
            else
            {
                Console.WriteLine("[{0} v{1}] was loaded.", pluginTask.Name, version);
            }

            plugins.Add(new Models.PluginInfo(pluginTask, version, serviceCollection.BuildServiceProvider()));
        }

        return plugins;
    }

    public static IEnumerable<Models.PluginInfo> LoadPluginsFromDirectory(
        IPluginContextBuilder builder,
        DirectoryInfo pluginDir,
        ILogger? logger
    )
    {
        // Passing no replacements means the load context always resolves through the plugin's own
        // manifest.
        return LoadPluginsFromDirectory(
            builder,
            pluginDir,
            ImmutableDictionary.Create<string, string>(),
            logger);
    }

    public static IEnumerable<Models.PluginInfo> LoadPluginsFromDirectory(
        IPluginContextBuilder builder,
        DirectoryInfo pluginDir,
        IReadOnlyDictionary<string, string> replacingAssemblies,
        ILogger? logger
    )
    {
        var pluginDirName = pluginDir.Name;
        // A directory named "Foo" must contain "Foo.dll". Without that file the directory yields
        // no plugins and no error.
        var pluginPath = Path.Combine(pluginDir.FullName, $"{pluginDirName}.dll");
        if (!File.Exists(pluginPath))
        {
            return Array.Empty<Models.PluginInfo>();
        }

        var runtimeAssemblies = builder.RuntimeAssemblies
            .Select(x => x.GetName())
            .Where(x => !string.IsNullOrEmpty(x.Name) && x.Version is not null)
            .ToDictionary(x => x.Name!, x => x.Version!);

        // Shared assemblies go into the default context before the plugin context exists, so
        // resolutions that the plugin context returns as null can find them.
        LoadSharedAssemblies(pluginDir);

        var loadContext = new PluginAssemblyLoadContext(pluginPath, runtimeAssemblies, replacingAssemblies);
        var assemblyName = new AssemblyName(Path.GetFileNameWithoutExtension(pluginPath));
        var pluginAssembly = loadContext.LoadFromAssemblyName(assemblyName);
        // Referenced assemblies are loaded through the plugin context and scanned together with
        // the plugin itself. A bootstrap found again in a host assembly is rejected by the manager
        // if its command is already taken.
        var requiredAssemblies = pluginAssembly.GetReferencedAssemblies().Select(loadContext.LoadFromAssemblyName)
            .ToList();

        return LoadPlugins(
            builder,
            requiredAssemblies.Append(pluginAssembly),
            logger);
    }

    private static List<Models.PluginInfo> LoadPluginAssemblies(IPluginContextBuilder builder, ILogger? logger)
    {
        var pluginsOptions = builder.PluginOptions;
        // The path is resolved against the current working directory, not the application base
        // directory. An absolute Path is kept as it is, and an empty Path scans the working
        // directory itself.
        var pluginDirPath = Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), pluginsOptions.Path));

        if (logger != null)
        {
            logger.LogInformation("Loading plugins from {Path}...", pluginDirPath);
        }
        else
        {
            Console.WriteLine("Loading plugins from {0}...", pluginDirPath);
        }

        if (string.IsNullOrWhiteSpace(pluginDirPath))
        {
            return new List<Models.PluginInfo>();
        }
    
        var pluginDir = new DirectoryInfo(pluginDirPath);

        if (!pluginDir.Exists)
        {
            return new List<Models.PluginInfo>();
        }

        var plugins = new List<Models.PluginInfo>();
        foreach (var dir in pluginDir.GetDirectories())
        {
            // A failure in one directory is logged and skipped, so the other directories still
            // load.
            try
            {
                plugins.AddRange(LoadPluginsFromDirectory(builder, dir, pluginsOptions.ReplacingAssemblies, logger));
            }
            catch (Exception e)
            {
                if (logger != null)
                {
                    logger.LogInformation(e, "Error while loading plugin from {Path}.", dir.FullName);
                }
                else
                {
                    Console.Error.WriteLine("Error while loading plugin from " + dir.FullName + ". Details: " + e.Message);
                }
            }
        }

        return plugins;
    }
    
    private static void LoadSharedAssemblies(DirectoryInfo pluginDir)
    {
        // Only an immediate subdirectory named "shared" is used, and every DLL in it is loaded
        // into the default context.
        var pluginsSharedDir = pluginDir.GetDirectories("shared").FirstOrDefault();
        if (pluginsSharedDir is null)
            return;

        var sharedAssemblies = pluginsSharedDir.GetFiles("*.dll");
        
        foreach (var assembly in sharedAssemblies)
        {
            System.Runtime.Loader.AssemblyLoadContext.Default.LoadFromAssemblyPath(assembly.FullName);
        }
    }
}
