/*
 * Holds the send target that SendSettingsConverter fills: either the System flag or an Api
 * request.
 */
using Ixtalor.YamlEngine.Infrastructure;
using YamlDotNet.Serialization;

namespace Ixtalor.YamlEngine.Models.Yaml;

/// <summary>
/// Описывает параметры отправки результатов задачи
/// </summary>
public class YamlSendSettings : RenderableObject
{
    /// <summary>
    /// Without Api nothing is rendered. Otherwise the request settings render first, and then the
    /// base pass, which finds no marked properties on this class.
    /// </summary>
    public override void Render(IDictionary<string, object?> variables, params string[] propNames)
    {
        if (Api == null)
        {
            return;
        }
        
        Api.Render(variables);
        
        base.Render(variables);
    }
    
    [YamlIgnore]
    public bool System { get; set; }
    public YamlApiRequestSettings? Api { get; set; }
}
