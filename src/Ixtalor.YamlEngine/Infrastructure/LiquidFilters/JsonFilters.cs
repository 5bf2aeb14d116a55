/*
 * Adds a Liquid filter named json to Fluid that turns a value into JSON text. Nil, empty and blank
 * give no token, arrays become a JSON array, booleans become lowercase true or false, and other
 * values are parsed as JSON. If anything throws, the input is returned unchanged.
 */
using Fluid;
using Fluid.Values;
using Newtonsoft.Json.Linq;

namespace Ixtalor.YamlEngine.Infrastructure.LiquidFilters;

public static class JsonFilters
{
    public const string JsonFilter = "json";

    public static FilterCollection WithJsonFilters(this FilterCollection filters)
    {
        filters.AddFilter(JsonFilter, Json);

        return filters;
    }

    public static ValueTask<FluidValue> Json(FluidValue input, FilterArguments arguments, TemplateContext context)
    {
        try
        {
            var token = input.Type switch
            {
                FluidValues.Nil => null,
                FluidValues.Empty => null,
                FluidValues.Blank => null,
                FluidValues.Array => GetJsonArray(input.Enumerate(context)),
                FluidValues.Boolean => input.ToStringValue().ToLower(),
                _ => JToken.Parse(input.ToStringValue())
            };

            // JToken.ToString writes objects and arrays as indented JSON.
            return new StringValue(token?.ToString());
        }
        catch
        {
            return input;
        }
    }

    private static JArray GetJsonArray(IEnumerable<FluidValue> fluidValues)
    {
        // Strings are quoted and escaped, and every other item is parsed as JSON. Example: items
        // "a" and 5 give "\"a\"" and "5", which join into ["a",5]. A non-string item that is not
        // valid JSON throws, so Json returns the input.
        var items = string.Join(',', fluidValues.Select(v => v.Type == FluidValues.String
            ? new JValue(v.ToStringValue()).ToString(Newtonsoft.Json.Formatting.None)
            : JToken.Parse(v.ToStringValue()).ToString()));
        return JArray.Parse($"[{items}]");
    }
}
