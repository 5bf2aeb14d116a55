/*
 * Gives each plugin its own assembly load context, which resolves managed and native dependencies
 * through the dependency manifest beside the plugin's main assembly. Selected assembly names can
 * instead be redirected to a replacement DLL in the host's base directory. AssemblyHelper builds
 * one context per plugin directory and passes in the host's name-to-version map and the
 * replacement map.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace Ixtalor.Plugins.Configuration;

public class PluginAssemblyLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;
    private readonly IReadOnlyDictionary<string, string> _replacingAssemblies;
    private readonly IReadOnlyDictionary<string, Version> _runtimeAssemblyVersions;

    /// <summary>
    /// The context name is the plugin file name, for example "Foo.dll", so that each context can be
    /// told apart.
    /// </summary>
    public PluginAssemblyLoadContext(
        string path,
        IReadOnlyDictionary<string, Version> runtimeAssemblyVersions,
        IReadOnlyDictionary<string, string> replacingAssemblies)
        : base(Path.GetFileName(path))
    {
        _resolver = new AssemblyDependencyResolver(path);
        _replacingAssemblies = replacingAssemblies;
        _runtimeAssemblyVersions = runtimeAssemblyVersions;
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // A name is redirected only if it is in the replacement map and the host either has no
        // known version of it or has one higher than the version requested. For example, with the
        // host at 2.0, a request for 1.5 loads the replacement DLL, while a request for 3.0 falls
        // through to the plugin's own copy.
        if (!string.IsNullOrEmpty(assemblyName.Name) && _replacingAssemblies.ContainsKey(assemblyName.Name))
        {
            if (!_runtimeAssemblyVersions.TryGetValue(assemblyName.Name, out var version) || assemblyName.Version < version)
            {
                var replacingAssembly = _replacingAssemblies[assemblyName.Name];
            
                return LoadFromAssemblyPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, replacingAssembly + ".dll"));
            }
        }
            
        var assemblyPath = _resolver.ResolveAssemblyToPath(assemblyName);
        if (assemblyPath == null)
        {
            // Returning null sends the request on to the default context, which is where host
            // assemblies and preloaded shared assemblies are found.
            return null;
        }

        return LoadFromAssemblyPath(assemblyPath);
    }

    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        var libraryPath = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        if (libraryPath == null)
        {
            // Zero lets the runtime use its normal native library probing.
            return IntPtr.Zero;
        }

        return LoadUnmanagedDllFromPath(libraryPath);
    }
}
