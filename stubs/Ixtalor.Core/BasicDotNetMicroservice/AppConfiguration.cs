// Stand-in for Ixtalor.Core.BasicDotNetMicroservice, the maker's microservice library: what the system agent calls.
namespace Ixtalor.Core.BasicDotNetMicroservice;

/// <summary>
/// The microservice's settings.
/// </summary>
public class AppConfiguration
{
    /// <summary>
    /// The base address of the platform's APIs.
    /// </summary>
    public string BaseUri { get; set; } = string.Empty;
}
