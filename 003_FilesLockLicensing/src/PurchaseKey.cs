using System.Text;

namespace FilesLock.Licensing;

/// <summary>
/// The purchase key identifies a license.
///
/// Keys are hand-typed, so the format must survive being misread and retyped:
/// <list type="bullet">
///   <item><description>No glyph that reads as another — <c>0 O 1 I L</c> are all
///   missing from the alphabet.</description></item>
/// </list>
///
/// The <c>WR-</c> prefix and the 16-character body are the defaults; a key may carry
/// its own prefix of up to four letters.
/// </summary>
public static class PurchaseKey
{
    /// <summary>
    /// Thirty-one glyphs: the digits 2 to 9 and the uppercase letters without I, L or O. Lookups
    /// are ordinal, so input must already be upper-cased to match.
    /// </summary>
    public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

    /// <summary>Unformatted portion after the prefix.</summary>
    public const int BodyLength = 16;

    private const int GroupSize = 4;

    /// <summary>Prefix used when the key carries none.</summary>
    public const string DefaultPrefix = "WR";

    /// <summary>
    /// Upper-cases, strips formatting, and validates. Returns false rather than guessing
    /// where input is wrong, so the form can say what to fix.
    ///
    /// Lenient on purpose: hyphens, spaces and underscores are stripped before validation,
    /// so a hand-typed key with damaged formatting is still identified. Strict matching on
    /// the format it was printed in would reject a customer who retyped faithfully.
    /// </summary>
    public static bool TryNormalise(string? input, out string normalised)
    {
        normalised = string.Empty;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var raw = new StringBuilder(input.Length);
        foreach (var c in input)
        {
            // Only hyphens, underscores and whitespace are dropped. Any other punctuation stays in
            // and fails the prefix or alphabet check.
            if (c is '-' or '_' || char.IsWhiteSpace(c))
                continue;
            raw.Append(char.ToUpperInvariant(c));
        }

        // The split is taken from the right: the last 16 characters are the body and whatever
        // comes before them is the prefix.
        if (raw.Length < BodyLength)
            return false;

        var whole = raw.ToString();
        // Example: "wr 2345-6789-abcd-efgh" becomes "WR23456789ABCDEFGH", which splits into prefix
        // "WR" and body "23456789ABCDEFGH".
        var prefix = whole[..^BodyLength];
        var body = whole[^BodyLength..];

        // The prefix is letters only and short — anything else is not a key we issued.
        if (prefix.Length > GroupSize || prefix.Any(c => !char.IsAsciiLetterUpper(c)))
            return false;

        // Every body glyph must be one we can have printed.
        foreach (var c in body)
        {
            if (!Alphabet.Contains(c, StringComparison.Ordinal))
                return false;
        }

        // A bare body takes the default prefix, so "2345 6789 ABCD EFGH" and
        // "WR-2345-6789-ABCD-EFGH" normalise to the same string.
        var sb = new StringBuilder(prefix.Length == 0 ? DefaultPrefix : prefix);
        // BodyLength is a multiple of GroupSize, so this emits four hyphen-led groups of four.
        for (var i = 0; i < BodyLength; i += GroupSize)
        {
            sb.Append('-').Append(body.AsSpan(i, GroupSize));
        }
        normalised = sb.ToString();
        return true;
    }
}
