using System.Linq;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Dtos;

/// <summary>DTO for the Paystack error body. Only the machine-readable
/// <c>code</c> is read — never the message (provider free text is not ours to
/// expose).</summary>
internal sealed record PaystackErrorWire([property: JsonPropertyName("code")] string? Code)
{
    /// <summary>
    /// Inclusive upper bound; a 65-character code yields null.
    /// </summary>
    public const int MaxCodeLength = 64;

    /// <summary>The code only when it is shaped like a provider code — 1..64,
    /// ASCII alphanumerics plus <c>-._</c>; otherwise <c>null</c> (fail closed).</summary>
    public string? Bounded() =>
        Code is { Length: > 0 and <= MaxCodeLength } && Code.All(IsSafe) ? Code : null;

    /// <summary>
    /// ASCII only: one non-ASCII letter such as 'é' makes Bounded return null for the whole code.
    /// </summary>
    private static bool IsSafe(char character) =>
        char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_';
}
