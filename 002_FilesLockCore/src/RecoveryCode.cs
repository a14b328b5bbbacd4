using System.Security.Cryptography;
using System.Text;

namespace FilesLock.Core;

/// <summary>
/// A backup code: thirty characters of a Crockford-style alphabet, shown once as six
/// five-character groups. The alphabet drops the letters people read as digits
/// (I, L, O), so a code survives being copied down by hand.
/// </summary>
public static class RecoveryCode
{
    /// <summary>
    /// 32 symbols, so each character carries 5 bits and a 30-character code about 150.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>A code is this many characters once the dashes are removed.</summary>
    private const int Length = 30;

    /// <summary>Characters per dashed group when a code is shown to the person.</summary>
    public const int GroupSize = 5;

    /// <summary>How many dashed groups a printed code has.</summary>
    public const int GroupCount = Length / GroupSize;

    public static string Generate()
    {
        // Each of the 30 characters is drawn independently from the cryptographic generator, and
        // repeats are allowed.
        var chars = RandomNumberGenerator.GetItems<char>(Alphabet, Length);
        // Capacity 35: 30 characters plus 5 dashes.
        var builder = new StringBuilder(Length + GroupCount - 1);
        for (var i = 0; i < Length; i++)
        {
            if (i > 0 && i % GroupSize == 0)
            {
                builder.Append('-');
            }
            builder.Append(chars[i]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Generates <paramref name="count"/> codes, guaranteed pairwise distinct. A collision
    /// at 30 characters of this alphabet (~150 bits) is not a practical event, but a slot
    /// that aliased another's verifier could not be spent, so it is checked rather than
    /// assumed away.
    /// </summary>
    public static IReadOnlyList<string> GenerateMany(int count)
    {
        // Fewer than 1 or more than 64 codes is rejected before any code is generated.
        if (count is < 1 or > 64)
        {
            throw new ArgumentOutOfRangeException(nameof(count), "Between 1 and 64 backup codes.");
        }
        var codes = new List<string>(count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (codes.Count < count)
        {
            var code = Generate();
            // The dashed layout is fixed, so comparing dashed strings is the same as comparing
            // canonical codes.
            if (seen.Add(code))
            {
                codes.Add(code);
            }
        }
        return codes;
    }

    /// <summary>
    /// Reduces user input to its canonical form: uppercase, no separators, with the
    /// characters Crockford decodes ambiguously collapsed (0/O, 1/I/L). Returns
    /// <see langword="null"/> if the input cannot be a code.
    /// </summary>
    public static string Normalise(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }
        var builder = new StringBuilder(Length);
        foreach (var raw in input)
        {
            // Separators are skipped wherever they appear, so spacing or grouping the code
            // differently still matches.
            if (raw is ' ' or '-' or '\t' or '\r' or '\n' or '_')
            {
                continue;
            }
            var c = char.ToUpperInvariant(raw);
            c = c switch
            {
                'O' => '0',
                'I' or 'L' => '1',
                _ => c,
            };
            if (Alphabet.IndexOf(c) < 0)
            {
                return null;
            }
            builder.Append(c);
            // Stops as soon as more than 30 characters have been read, so very long input is
            // rejected early.
            if (builder.Length > Length)
            {
                return null;
            }
        }
        return builder.Length == Length ? builder.ToString() : null;
    }

    /// <summary>Returns a normalised code in the grouped form it is shown in.</summary>
    public static string Format(string normalised)
    {
        // Expects Normalise output. Thirty characters give six groups of five joined by dashes.
        var builder = new StringBuilder(Length + GroupCount - 1);
        for (var i = 0; i < normalised.Length; i++)
        {
            if (i > 0 && i % GroupSize == 0)
            {
                builder.Append('-');
            }
            builder.Append(normalised[i]);
        }
        return builder.ToString();
    }
}
