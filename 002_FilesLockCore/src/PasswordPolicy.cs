namespace FilesLock.Core;

/// <summary>
/// Rejects passwords that offline brute-force style testing would crack quickly.
/// Length is the dominant factor: a long password is costly however plausible it is.
/// </summary>
public static class PasswordPolicy
{
    /// <summary>
    /// Counted in UTF-16 characters, not letters as a person sees them.
    /// </summary>
    public const int MinimumLength = 10;

    /// <summary>
    /// Returns why the password is unacceptable, or <see cref="PasswordProblem.None"/>.
    /// Checks are ordered cheapest-and-most-certain first.
    /// </summary>
    public static PasswordProblem Check(string password)
    {
        if (string.IsNullOrEmpty(password) || password.Length < MinimumLength)
        {
            return PasswordProblem.TooShort;
        }

        var lower = password.ToLowerInvariant();
        // Two tests. Four or fewer distinct characters fail: "aaaaabbbbb" has two. A pattern of up
        // to four characters that repeats to the end also fails: "abcdabcdab".
        if (lower.Distinct().Count() <= 3 || IsRepeatedUnit(lower))
        {
            return PasswordProblem.Repetitive;
        }

        // This asks whether the whole password is a stretch of a row, not whether a row appears
        // inside it. The digit row is written twice, so a run that wraps, such as "5678901234", is
        // still found.
        if (Rows.Any(row => row.Contains(lower, StringComparison.Ordinal)))
        {
            return PasswordProblem.Sequence;
        }

        // Judged as typed, with symbols/digits trimmed from both ends, and with leetspeak
        // undone ("P@ssw0rd" is as guessable as "password"), so the weakest reading is the
        // one that decides.
        var core = lower.Trim("0123456789!@#$%^&*()-_=+.,;:?/\\|'\"`~<>[]{} ".ToCharArray());
        // Short entries still count through the trimmed reading: "admin12345" trims to "admin".
        // Only the ends are trimmed, so "p4ssw0rd" keeps its digits and Unleet turns it into
        // "password".
        if (Common.Contains(lower) || Common.Contains(core) || Common.Contains(Unleet(core)))
        {
            return PasswordProblem.Common;
        }

        return PasswordProblem.None;
    }

    private static bool IsRepeatedUnit(string text)
    {
        for (var unit = 1; unit <= 4; unit++)
        {
            var repeated = true;
            for (var i = unit; i < text.Length && repeated; i++)
            {
                // The text is periodic with this unit length when every character equals the one a
                // unit earlier. Unit 1 catches a single repeated character.
                repeated = text[i] == text[i % unit];
            }
            if (repeated)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Fixed keyboard walks and number runs, in both directions.
    /// </summary>
    private static readonly string[] Rows = BothWays(
        "01234567890123456789",
        "abcdefghijklmnopqrstuvwxyz",
        "qwertyuiopasdfghjklzxcvbnm",
        "qwertyuiop[]\\",
        "asdfghjkl;'",
        "zxcvbnm,./",
        "1qaz2wsx3edc4rfv5tgb6yhn7ujm8ik9ol0p",
        "qazwsxedcrfvtgbyhnujmikolp",
        "1q2w3e4r5t6y7u8i9o0p",
        "zaq1xsw2cde3vfr4bgt5");

    private static string[] BothWays(params string[] rows)
    {
        return rows.Concat(rows.Select(r => new string(r.Reverse().ToArray()))).ToArray();
    }

    /// <summary>
    /// '1' always becomes 'i', never 'l', so a password that only reads as a word with 'l' is not
    /// caught this way.
    /// </summary>
    private static string Unleet(string text) => new(text.Select(c => c switch
    {
        '4' or '@' => 'a',
        '3' => 'e',
        '1' or '!' => 'i',
        '0' => 'o',
        '5' or '$' => 's',
        '7' => 't',
        _ => c,
    }).ToArray());

    /// <summary>
    /// Widely circulated passwords, password-policy failure words and product names.
    /// </summary>
    private static readonly HashSet<string> Common = new(StringComparer.Ordinal)
    {
        "password", "passw0rd", "passwort", "motdepasse", "contrasena", "senha",
        "qwerty", "azerty", "qwertz", "iloveyou", "loveyou", "letmein", "welcome",
        "admin", "administrator", "root", "user", "login", "guest", "test",
        "default", "master", "secret", "private", "security", "access",
        "changeme", "trustno", "football", "baseball", "basketball", "soccer",
        "hockey", "superman", "batman", "dragon", "monkey", "shadow", "sunshine",
        "princess", "starwars", "pokemon", "michael", "jennifer", "jordan",
        "charlie", "thomas", "daniel", "andrew", "computer", "internet", "samsung",
        "iphone", "google", "microsoft", "windows", "abc123", "abcd1234",
        "a1b2c3d4", "aa123456", "1q2w3e4r", "zaq12wsx", "1234567890",
        "12345678910", "0123456789", "0987654321", "1122334455", "1111111111",
        "0000000000", "123123123", "123321123321", "9876543210",
        "allah", "mohammad", "muhammad", "mohamed", "ahmed", "ahmad", "ali", "omar",
        "habibi", "marhaba", "salam", "bismillah", "syria", "lebanon", "jordan",
        "filelock", "fileslock", "files", "lock", "locked", "unlock", "valrivel",
        "warshalabs", "mypassword", "newpassword", "yourpassword", "thepassword",
        "nopassword",
    };
}

/// <summary>Why <see cref="PasswordPolicy.Check"/> refuses a password.</summary>
public enum PasswordProblem
{
    /// <summary>Nothing wrong: the password may be used.</summary>
    None,
    /// <summary>Shorter than <see cref="PasswordPolicy.MinimumLength"/>.</summary>
    TooShort,
    /// <summary>The same few characters, or a short pattern, repeated.</summary>
    Repetitive,
    /// <summary>A run along the keyboard, the alphabet or the digits.</summary>
    Sequence,
    /// <summary>A widely used password, however it is dressed up.</summary>
    Common,
}
