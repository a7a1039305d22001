/*
 * Turns FluentResults outcomes into JSON arrays of message strings, for example ["a","b"] for two
 * errors.
 */
using System.Text.Json;
using FluentResults;
using IReason = FluentResults.IReason;

namespace SendDataAgent.Extensions;

public static class FluentResultExtensions
{
    public static string Serialize(this Result result)
    {
        return JsonSerializer.Serialize(result.Errors.Select((e) => e.Message).ToList());
    }
    public static string Serialize<T>(this Result<T> result)
    {
        return JsonSerializer.Serialize(result.Errors.Select((e) => e.Message).ToList());
    }

    /// <summary>
    /// Unlike the overloads above, this one serializes success messages, not errors; an empty list
    /// gives [].
    /// </summary>
    public static string Serialize(this List<ISuccess> result)
    {
        return JsonSerializer.Serialize(result.Select((e) => e.Message).ToList());
    }
}
