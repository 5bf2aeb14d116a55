// Stand-in for BasicDotNetMicroservice's helpers: what the system agent calls.
using System.Reflection;

namespace Ixtalor.Core.BasicDotNetMicroservice.Helpers;

public static class MicroserviceInfo
{
    /// <summary>
    /// The version of the entry assembly.
    /// </summary>
    public static string? GetEntryPointAssembleVersion() => Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
}
