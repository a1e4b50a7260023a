/*
 * Scans plain text for web addresses and yields each one's start offset, trimmed length and
 * absolute http or https Uri, so callers can split the text into plain runs and links.
 */
using System.Text.RegularExpressions;

namespace Altenor;

public readonly record struct TextLink(int Start, int Length, Uri Uri);

public static class Links
{
    public static IEnumerable<TextLink> Find(string text)
    {
        foreach (Match match in Regex.Matches(
                     text,
                     @"(?:https?://|www\.)[^\s<>]+",
                     RegexOptions.IgnoreCase))
        {
            var value = match.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}');
            if (Uri.TryCreate(
                    value.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + value : value,
                    UriKind.Absolute,
                    out var uri) &&
                uri.Scheme is "http" or "https" &&
                uri.Host.Length > 0)
                yield return new(match.Index, value.Length, uri);
        }
    }
}
