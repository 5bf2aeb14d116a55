// Stand-in for BasicDotNetMicroservice's Serilog enricher that adds a header of the current HttpContext.
using Microsoft.AspNetCore.Http;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Ixtalor.Core.BasicDotNetMicroservice.Enrichers.FromHttpContextHeader;

public static class FromHttpContextHeaderEnricherExtensions
{
    /// <summary>
    /// Adds the value of a header of the current HttpContext as a property.
    /// </summary>
    public static LoggerConfiguration FromHttpContextHeader(this LoggerEnrichmentConfiguration enrich,
        string headerName, string propertyName)
        => enrich.With(new FromHttpContextHeaderEnricher(headerName, propertyName));

    private class FromHttpContextHeaderEnricher(string headerName, string propertyName) : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            var value = new HttpContextAccessor().HttpContext?.Request.Headers[headerName].ToString();
            if (!string.IsNullOrEmpty(value))
            {
                logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(propertyName, value));
            }
        }
    }
}
