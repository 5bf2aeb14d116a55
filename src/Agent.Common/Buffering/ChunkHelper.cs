using System.Buffers;
using System.Text;
using System.Text.Json;

namespace Agent.Common.Buffering;

public static class ChunkHelper
{
    private static readonly byte[] _startArray = Encoding.UTF8.GetBytes("[");
    private static readonly byte[] _endArray = Encoding.UTF8.GetBytes("]");
    private static readonly byte[] _comma = Encoding.UTF8.GetBytes(",");

    //Json
    private static readonly byte[] _space = Encoding.UTF8.GetBytes(" ");
    private static readonly byte[] _tab = Encoding.UTF8.GetBytes("\t");
    private static readonly byte[] _leftBracket = Encoding.UTF8.GetBytes("{");
    private static readonly byte[] _rightBracket = Encoding.UTF8.GetBytes("}");
    /// <summary>
    /// Trim treats each array as a set of bytes, so on Windows both '\r' and '\n' are trimmed;
    /// elsewhere only '\n'.
    /// </summary>
    private static readonly byte[] _newLine = Encoding.UTF8.GetBytes(Environment.NewLine);

    /// <summary>
    /// Cheap length and brace checks run before the full parse; only a JSON object passes.
    /// </summary>
    public static bool IsValidJsonObject(byte[] bytes)
    {
        //Ignore spaces, tabulations and newLines at the start and end of the array.
        var jsonData = Trim(bytes, _space, _tab, _newLine);

        //The smallest element is an empty curly braces element.
        if (jsonData.Length < _leftBracket.Length + _rightBracket.Length)
        {
            return false;
        }

        //must start with left bracket
        if (!StartsWith(jsonData, _leftBracket))
        {
            return false;
        }

        //must end with right bracket
        if (!EndsWith(jsonData, _rightBracket))
        {
            return false;
        }

        //must be a valid json object
        try
        {
            // Parses the untrimmed bytes; the parser accepts surrounding whitespace but throws on
            // extra content after the object.
            using var result = JsonDocument.Parse(bytes);
            var root = result.RootElement;
            return root.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Size is '[' + record bytes + a comma between each pair + ']'. Records of 3 and 5 bytes give
    /// 1+8+1+1 = 11; an empty list gives "[]". Records are copied unchecked.
    /// </summary>
    public static byte[] ToBinaryJson(IList<byte[]> records)
    {
        var result = new byte[_startArray.Length + records.Sum(x => x.Length) + (_comma.Length * Math.Max(records.Count - 1, 0)) + _endArray.Length];
        WriteBinaryJson(records, ref result);
        return result;
    }

    /// <summary>
    /// Removes bytes found in any trim array from both ends; an empty input returns empty.
    /// </summary>
    public static ReadOnlySpan<byte> Trim(ReadOnlySpan<byte> bytes, params byte[][] trimArrays)
    {
        var start = 0;
        var end = bytes.Length - 1;

        //Массив байтов которыми следует обрезать.
        var trimParts = trimArrays.Where(x => x.Length > 0).ToArray();
        if (trimParts.Length == 0)
        {
            return bytes;
        }

        var foundTrim = true;
        // Repeats because trimming one set can expose bytes of an earlier set, e.g. " \t " with
        // space before tab.
        while (foundTrim && start < end)
        {
            foundTrim = false;

            foreach (var part in trimParts)
            {
                while (start <= end && part.Contains(bytes[start]))
                {
                    start++;
                    foundTrim = true;
                }

                while (end >= start && part.Contains(bytes[end]))
                {
                    end--;
                    foundTrim = true;
                }
            }
        }

        return bytes.Slice(start, end - start + 1);
    }

    /// <summary>
    ///     Finds the index first sequential occurrence of a sub array within an array
    /// </summary>
    /// <param name="array">The array to search</param>
    /// <param name="subArray">The sub-array to search for</param>
    /// <param name="start">Index to start search</param>
    /// <returns>Returns non-negative 0-based index of the first instance of SubArray if found, otherwise -1</returns>
    public static int IndexOf(ReadOnlySpan<byte> array, Span<byte> subArray, int start = 0)
    {
        var len = array.Length;
        var srcLen = subArray.Length;

        for (var i = start; i <= len - srcLen; i++)
        {
            if (array.Slice(i, srcLen).SequenceEqual(subArray))
            {
                return i;
            }
        }

        return -1; //not found
    }

    /// <summary>
    ///     Determines whether the beginning of the array instance matches the specified
    ///     sub array.
    /// </summary>
    /// <param name="array">The array to check</param>
    /// <param name="subArray">The sub array to check for</param>
    /// <returns>Returns true if array starts with subArray otherwise, false.</returns>
    private static bool StartsWith(ReadOnlySpan<byte> array, byte[] subArray)
    {
        if (subArray.Length == 0)
        {
            throw new ArgumentException("cannot be empty", nameof(subArray));
        }

        //Make sure source array is long enough to contain subarray....
        if (array.Length < subArray.Length)
        {
            return false;
        }

        return array.Slice(0, subArray.Length).SequenceEqual(subArray);
    }

    /// <summary>
    ///     Determines whether the end of the array instance matches the specified
    ///     sub array.
    /// </summary>
    /// <param name="array">The array to check</param>
    /// <param name="subArray">The sub array to check for</param>
    /// <returns>Returns true if array exists at the end of source array otherwise, false</returns>
    private static bool EndsWith(ReadOnlySpan<byte> array, byte[] subArray)
    {
        if (subArray.Length == 0)
        {
            throw new ArgumentException("cannot be empty", nameof(subArray));
        }

        //Make sure source array is long enough to contain subarray....
        if (array.Length < subArray.Length)
        {
            return false;
        }

        var offset = array.Length - subArray.Length;
        // Always equals subArray.Length.
        var length = array.Length - offset;

        return array.Slice(offset, length).SequenceEqual(subArray);
    }

    /// <summary>
    /// resultArray must be sized exactly as ToBinaryJson computes, or BlockCopy throws.
    /// </summary>
    internal static void WriteBinaryJson(IList<byte[]> arrays, ref byte[] resultArray)
    {
        var offset = 0;
        Buffer.BlockCopy(_startArray, 0, resultArray, offset, _startArray.Length);
        offset += _startArray.Length;

        foreach (var (array, index) in arrays.Select((x, i) => (x, i)))
        {
            Buffer.BlockCopy(array, 0, resultArray, offset, array.Length);
            offset += array.Length;
            if (index != arrays.Count - 1)
            {
                Buffer.BlockCopy(_comma, 0, resultArray, offset, _comma.Length);
                offset += _comma.Length;
            }
        }

        Buffer.BlockCopy(_endArray, 0, resultArray, offset, _endArray.Length);
    }
}
