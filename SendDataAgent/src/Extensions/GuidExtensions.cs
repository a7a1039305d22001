/*
 * Tells whether a string parses as a Guid, via Guid.TryParse.
 */
namespace SendDataAgent.Extensions;

public static class GuidExtensions
{
    public static bool IsGuid(this string s)
    {
        return Guid.TryParse(s, out _);
    }
}
