/*
 * Base class for model objects whose public properties marked with RenderablePropertyAttribute are
 * rewritten in place from a variables dictionary. Render finds those properties by reflection and
 * turns the variables into one JObject. It then walks each value: strings are rendered,
 * dictionaries and sequences are rendered item by item, and other values are kept. A string
 * starting with "$." is answered by a JSON path query on the variables, and any other non-empty
 * string is rendered as a Fluid Liquid template. The parser and options are static and shared by
 * every instance.
 */
using System.Reflection;
using Fluid;
using Fluid.Ast;
using Fluid.Parser;
using Ixtalor.YamlEngine.Configuration;
using Ixtalor.YamlEngine.Infrastructure.LiquidFilters;
using Newtonsoft.Json.Linq;

namespace Ixtalor.YamlEngine.Infrastructure;

/// <summary>
/// Базовый класс для рендеринга полей
/// </summary>
public abstract class RenderableObject
{
    private static readonly FluidParser _fluidParser = new();

    /// <summary>
    /// Built once. It registers member access on JObject, the JObject and JValue converters, and
    /// the json filter.
    /// </summary>
    private static readonly TemplateOptions _fluidTemplateOptions = GetLiquidTemplateOptions();
    
    /// <summary>
    /// An empty propNames means every marked property. Each marked property needs a public setter,
    /// because its value is replaced with the rendered result.
    /// </summary>
    public virtual void Render(IDictionary<string, object?> variables, params string[] propNames)
    {
        var properties = GetType()
            .GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(x => x.IsDefined(typeof(RenderablePropertyAttribute)))
            .ToList();

        if (propNames.Length != 0) // если указали какие свойства рендерить
        {
            properties = properties.Where(x => propNames.Contains(x.Name)).ToList();
        }

        // Built once per call, so every property is rendered against the same snapshot of the
        // variables.
        var variablesObj = JObject.FromObject(variables, LibConstants.JsonSerializer);

        foreach (var property in properties)
        {
            var propertyValue = property.GetValue(this);
            var renderedValue = GetRenderedValue(
                property.GetCustomAttribute<RenderablePropertyAttribute>()!,
                propertyValue,
                variablesObj);

            property.SetValue(this, renderedValue);
        }
    }

    /// <summary>
    /// Each collection branch builds a new dictionary or list and leaves the original untouched.
    /// String dictionaries and string sequences are tested before their object forms, so they get
    /// strings back. Example: in a string list, "$.count" with count 3 becomes "3". Values that
    /// match no case are returned as they are.
    /// </summary>
    private static object? GetRenderedValue(RenderablePropertyAttribute attr, object? propertyValue, JObject variablesObj)
    {
        if (propertyValue == null)
        {
            return null;
        }

        if (propertyValue is string stringValue)
        {
            return GetRenderedValue(attr, stringValue, variablesObj);
        }

        if (propertyValue is IDictionary<string, string> stringDict)
        {
            return stringDict.ToDictionary(
                x => x.Key,
                x => GetRenderedValue(attr, x.Value, variablesObj)?.ToString());
        }

        if (propertyValue is IDictionary<string, object?> objectDict)
        {
            return objectDict.ToDictionary(
                x => x.Key,
                x => GetRenderedValue(attr, x.Value, variablesObj));
        }

        if (propertyValue is IDictionary<object, object> dict)
        {
            return dict.ToDictionary(
                x => x.Key,
                x => GetRenderedValue(attr, x.Value, variablesObj));
        }
        
        if (propertyValue is IEnumerable<string> arrayString)
        {
            return arrayString
                .Select(x => GetRenderedValue(attr, x, variablesObj)?.ToString())
                .ToList();
        }

        if (propertyValue is IEnumerable<object> array)
        {
            return array
                .Select(x => GetRenderedValue(attr, x, variablesObj))
                .ToList();
        }

        return propertyValue;
    }

    /// <summary>
    /// Null or empty input gives null, so an empty string property becomes null after Render.
    /// </summary>
    private static object? GetRenderedValue(RenderablePropertyAttribute attr, string? value, JObject variablesObj)
    {
        if (string.IsNullOrEmpty(value))
            return null;

        // Example: "$.user.name" with variables {user:{name:"a"}} returns the JValue "a", not a
        // string.
        if (value.StartsWith("$."))
            return GetValueByJsonPath(value, variablesObj);

        return GetValueByLiquidTemplate(attr, value, variablesObj);
    }

    private static object GetValueByJsonPath(string path, JObject variablesObj)
    {
        var pathExpression = new JsonPathExpressions.JsonPathExpression(path);
        // A path that JsonPathExpression does not treat as strict returns every match as a
        // sequence. A strict path returns one token, which is null when nothing matches.
        if (!pathExpression.IsStrict)
        {
            return variablesObj.SelectTokens(path);
        }
        
        return variablesObj.SelectToken(path)!;
    }

    private static string GetValueByLiquidTemplate(RenderablePropertyAttribute attr, string source, JObject variablesObj)
    {
        // Text that Fluid cannot parse is returned unchanged.
        if (!_fluidParser.TryParse(source, out var template))
        {
            return source;
        }

        // With ConvertToJson, each top-level output that is a plain member access, such as {{ a.b
        // }}, gets the json filter appended, so objects render as JSON. Outputs that already have
        // filters, and statements nested inside blocks, are left alone.
        if (attr.ConvertToJson)
        {
            var statements = ((FluidTemplate)template).Statements;
            var convertedStatements = new List<Statement>();

            foreach (var statement in statements)
            {
                if (statement is OutputStatement { Expression: MemberExpression } os)
                {
                    convertedStatements.Add(new OutputStatement(
                        new FilterExpression(os.Expression, JsonFilters.JsonFilter, Array.Empty<FilterArgument>())));
                }
                else
                {
                    convertedStatements.Add(statement);
                }
            }

            template = new FluidTemplate(convertedStatements);
        }

        // The JObject is the model, so top-level names resolve through the JObject accessor
        // registered in the options.
        var context = new TemplateContext(variablesObj, _fluidTemplateOptions, true);
        return template.Render(context);
    }

    private static TemplateOptions GetLiquidTemplateOptions()
    {
        var options = new TemplateOptions();

        // Indexing a JObject by a missing key yields null.
        options.MemberAccessStrategy.Register<JObject, object?>((source, name) => source[name]);

        // JObject is wrapped so its members stay reachable, and JValue is unwrapped to its raw
        // value so numbers, strings and booleans act natively in Liquid.
        options.ValueConverters.Add(x => x is JObject jObject
            ? new Fluid.Values.ObjectValue(jObject)
            : null);

        options.ValueConverters.Add(x => x is JValue jValue
            ? jValue.Value
            : null);

        options.Filters.WithJsonFilters();

        return options;
    }
}
