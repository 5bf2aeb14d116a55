/*
 * Exposes the API key from the bound Settings, read once in the constructor, so later option
 * changes are not seen.
 */
namespace Agent.Default.Services.Implementation;

using Agent.Common.Abstract;
using Agent.Common.Configuration;
using Microsoft.Extensions.Options;

public class SettingsKeyAccessor : IKeyAccessor
{
    private readonly string _settingsKey;

    public string Value => _settingsKey;

    public SettingsKeyAccessor(IOptions<Settings> settings)
    {
        _settingsKey = settings.Value.ApiKey;
    }
}
