using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace FilesLock.Licensing;

/// <summary>Verifies signed FilesLock documents: licences, status, admin sessions, manifests.</summary>
public static class LicenseVerifier
{
    /// <summary>The audience this build expects in every signed document.</summary>
    public const string Audience = "fileslock";
    /// <summary>Maximum signed payload size in characters, before parsing.</summary>
    private const int MaxPayloadChars = 8192;
    /// <summary>Maximum number of payload lines read before strict line parsing.</summary>
    private const int MaxLines = 128;

    /// <summary>Every FilesLock public key ever trusted. Never removed.</summary>
    public static readonly IReadOnlyList<string> ServerPublicKeys = WithDevelopmentKey(["MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEoolwEGom/ejE/16Ykjdka8q1dDkVWdCc8YpLEWyMrG75CRumbuYkKyj2Dv1RoTvIQ7nhw3qrupumuh2DLrV+jQ==", "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEf19+MocxnIp3tS39UaXPPW/Fu5qK307lwqp9uUnjnM/mhe6jviSeDGanCcLhVi+tJpfvunYuWDB2yHKQ8O1zsA=="]);

    static IReadOnlyList<string> WithDevelopmentKey(IReadOnlyList<string> production) => production;

    /// <summary>True when at least one production key is configured; unconfigured builds refuse every licence.</summary>
    public static bool IsConfigured => ServerPublicKeys.Count > 0;

    /// <summary>Keys whose signatures are refused outside conformance mode.</summary>
    static readonly HashSet<string> BlockedKeys = new(StringComparer.Ordinal) { "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE3JHgz+aXnsX0ognRVgx3cYTds7qNDOwxE/3Pd4MtlcY/x7sDl0Ak8qc3m69hSmidMgyXBrophrUbFS8fw1T0Nw==" };

    /// <summary>Versions this implementation understands; anything else needs a newer one.</summary>
    static readonly int[] KnownVersions = [1];

    /// <summary>Timestamps are the one canonical UTC form: YYYY-MM-DDTHH:mm:ssZ.</summary>
    static readonly Regex Timestamp = new(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}Z$", RegexOptions.CultureInvariant);
    /// <summary>Integers are canonical decimals: an optional leading '-', no plus, no leading zeros. Range is checked separately.</summary>
    static readonly Regex Integer = new(@"^-?(0|[1-9]\d*)$", RegexOptions.CultureInvariant);
    /// <summary>Key names: letters, digits, '.', '_', '-'. Anything else fails parsing.</summary>
    static readonly Regex KeyName = new(@"^[A-Za-z0-9._-]+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Lower-case hex only. An upper-case digest fails as a bad value.
    /// </summary>
    static readonly Regex Sha256Hex = new(@"^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Between 8 and 64 characters from the URL-safe base64 alphabet, without padding.
    /// </summary>
    static readonly Regex Nonce = new(@"^[A-Za-z0-9_-]{8,64}$", RegexOptions.CultureInvariant);

    /// <summary>The v=1 key sets, used to judge which critical keys this build can honour.</summary>
    static readonly Dictionary<string, HashSet<string>> Known = new(StringComparer.Ordinal)
    {
        ["licence"] = new(StringComparer.Ordinal) { "v", "alg", "kind", "audience", "licenseId", "planId", "email", "issuedUtc", "expiresUtc", "machineId", "isTrial", "features", "crit" },
        ["status"] = new(StringComparer.Ordinal) { "v", "alg", "kind", "audience", "licenseId", "status", "serverTimeUtc", "nonce" },
        ["admin-session"] = new(StringComparer.Ordinal) { "v", "alg", "kind", "audience", "subject", "email", "scopes", "issuedUtc", "expiresUtc" },
        ["update-manifest"] = new(StringComparer.Ordinal) { "v", "alg", "kind", "audience", "minimumSequence", "releasedUtc", "sequence", "sha256", "size", "url", "version", "crit" }
    };

    /// <summary>Signed-budget extension keys, with canonical decimal Int64 values.</summary>
    static readonly HashSet<string> KnownExtensions = new(StringComparer.Ordinal) { "x.fileslock.maxItems", "x.fileslock.maxBytesPerItem", "x.fileslock.maxBytesTotal" };

    /// <summary>Minimum key sets a document must carry.</summary>
    static readonly Dictionary<string, string[]> Required = new(StringComparer.Ordinal)
    {
        ["licence"] = ["licenseId", "planId", "email", "issuedUtc", "expiresUtc", "machineId", "isTrial", "features", "crit"],
        ["status"] = ["licenseId", "status", "serverTimeUtc", "nonce"],
        ["admin-session"] = ["subject", "email", "scopes", "issuedUtc", "expiresUtc"],
        ["update-manifest"] = ["minimumSequence", "releasedUtc", "sequence", "sha256", "size", "url", "version"]
    };

    #region Strict base64

    /// <summary>Strict base64: the string must encode to exactly its own spelling.</summary>
    public static byte[]? DecodeStrict(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }
        // Base64 text always comes in groups of four characters. A shorter tail cannot be the
        // canonical spelling.
        if (text.Length % 4 != 0)
        {
            return null;
        }
        int padding = 0;
        foreach (char c in text)
        {
            if (c == '=')
            {
                padding++;
                continue;
            }
            // Padding is allowed only at the end. Any character after an '=' refuses the string.
            if (padding > 0)
            {
                return null;
            }
            // Only the standard alphabet is accepted. URL-safe '-' and '_' and whitespace are
            // refused here rather than skipped by the decoder.
            if (!(char.IsAsciiLetterOrDigit(c) || c == '+' || c == '/'))
            {
                return null;
            }
        }
        if (padding > 2)
        {
            return null;
        }
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(text);
        }
        catch (FormatException)
        {
            return null;
        }
        // Re-encoding rejects non-zero padding bits, so each byte string has one accepted
        // spelling. "QR==" decodes to the same byte as "QQ==" but re-encodes as "QQ==", so it is
        // refused.
        return string.Equals(Convert.ToBase64String(bytes), text, StringComparison.Ordinal) ? bytes : null;
    }

    #endregion

    #region Parsing

    /// <summary>Parses the signed payload text: UTF-8, LF lines, key=value, no duplicates, no whitespace.</summary>
    private static bool TryParse(string text, out Dictionary<string, string> fields, out List<string> order, out VerifyResult? failure)
    {
        fields = new Dictionary<string, string>(StringComparer.Ordinal);
        order = [];
        failure = null;

        // Size and line limits are checked before any splitting, so oversized input costs nothing
        // further.
        if (text.Length > MaxPayloadChars)
        {
            failure = VerifyResult.Fail("bad-parse", "over 8 KiB");
            return false;
        }
        if (text.Contains('\r'))
        {
            failure = VerifyResult.Fail("bad-parse", "CR present");
            return false;
        }
        // A trailing LF would leave an empty last line. It is refused here with its own reason.
        if (text.EndsWith('\n'))
        {
            failure = VerifyResult.Fail("bad-parse", "trailing newline");
            return false;
        }
        string[] lines = text.Split('\n');
        if (lines.Length > MaxLines)
        {
            failure = VerifyResult.Fail("bad-parse", "over 128 lines");
            return false;
        }
        foreach (string line in lines)
        {
            if (line.Length == 0)
            {
                failure = VerifyResult.Fail("bad-parse", "empty line");
                return false;
            }
            int e = line.IndexOf('=', StringComparison.Ordinal);
            // Returns -1 for a line with no '=' and 0 for an empty key, and both are refused. Only
            // the first '=' splits, so a value may contain more of them.
            if (e < 1)
            {
                failure = VerifyResult.Fail("bad-parse", "no key in line");
                return false;
            }
            string key = line[..e];
            string rest = line[(e + 1)..];
            if (!KeyName.IsMatch(key))
            {
                failure = VerifyResult.Fail("bad-parse", "bad key: " + key);
                return false;
            }
            // The key pattern already excludes whitespace. In practice this catches a value with
            // leading or trailing spaces. An empty value is allowed.
            if (key.Trim() != key || rest.Trim() != rest)
            {
                failure = VerifyResult.Fail("bad-parse", "whitespace: " + key);
                return false;
            }
            // A repeated key fails rather than letting the later value override the earlier one.
            if (!fields.TryAdd(key, rest))
            {
                failure = VerifyResult.Fail("bad-parse", "duplicate key: " + key);
                return false;
            }
            order.Add(key);
        }
        return true;
    }

    #endregion

    #region Verification

    /// <summary>Verify a signed document and return its fields (client side).</summary>
    public static VerifyResult Verify(SignedDocument? wire, string expectKind, DateTimeOffset now, IReadOnlyList<string>? publicKeys = null, string audience = Audience, bool conformance = false)
    {
        IReadOnlyList<string> keys = publicKeys ?? ServerPublicKeys;
        if (!conformance)
        {
            // Blocked keys are removed even from a caller-supplied list. Only conformance mode
            // keeps them.
            keys = [.. keys.Where(k => !BlockedKeys.Contains(k))];
        }

        if (wire == null)
        {
            return VerifyResult.Fail("bad-base64", "no document");
        }
        byte[]? bytes = DecodeStrict(wire.Payload);
        byte[]? sig = DecodeStrict(wire.Signature);
        if (bytes == null || sig == null)
        {
            return VerifyResult.Fail("bad-base64");
        }
        // A P-256 signature in IEEE P1363 form is r and s at 32 bytes each. DER-encoded signatures
        // are refused by length.
        if (sig.Length != 64)
        {
            return VerifyResult.Fail("bad-signature", "not a P1363 P-256 signature");
        }
        // The signature is checked before parsing, so unsigned bytes are never parsed. Parsing
        // uses exactly the bytes that were signed.
        if (!AnyKeyVerifies(keys, bytes, sig))
        {
            return VerifyResult.Fail("bad-signature");
        }
        if (!TryParse(Encoding.UTF8.GetString(bytes), out var fields, out var order, out VerifyResult? parseFail))
        {
            return parseFail!;
        }

        // Signed first four keys in exact order (the v1 same-position schemes).
        string[] preamble = ["v", "alg", "kind", "audience"];
        for (int i = 0; i < preamble.Length; i++)
        {
            // Checking the count first turns a short document into a failure rather than an index
            // error. After this loop, v, alg, kind and audience are known to exist.
            if (i >= order.Count || !string.Equals(order[i], preamble[i], StringComparison.Ordinal))
            {
                return VerifyResult.Fail("bad-parse", $"preamble order at {i}");
            }
        }

        string version = fields["v"];
        // A non-canonical spelling such as "01" or "+1" is a bad value, not an unknown version.
        if (!Integer.IsMatch(version))
        {
            return VerifyResult.Fail("bad-value", "v");
        }
        // A canonical number too large for int, or any version other than 1, reports
        // needs-newer-version.
        if (!int.TryParse(version, out int v) || !KnownVersions.Contains(v))
        {
            return VerifyResult.Fail("needs-newer-version", "v=" + version);
        }
        if (fields["alg"] != "ES256")
        {
            return VerifyResult.Fail("bad-value", "alg");
        }
        string kind = fields["kind"];
        if (!string.Equals(kind, expectKind, StringComparison.Ordinal))
        {
            return VerifyResult.Fail("wrong-kind", kind + " != " + expectKind);
        }
        // Audience is exact: a signature proves the issuer, not the surface the signed document was meant for.
        if (!string.Equals(fields["audience"], audience, StringComparison.Ordinal))
        {
            return VerifyResult.Fail("wrong-audience", fields["audience"]);
        }

        // A kind with no required list passes this step unchanged. A licence must carry crit,
        // though its value may be empty.
        if (Required.TryGetValue(kind, out string[]? wanted))
        {
            foreach (string key in wanted)
            {
                if (!fields.ContainsKey(key))
                {
                    return VerifyResult.Fail("bad-parse", "missing " + key);
                }
            }
        }
        // Critical semantics this build must refuse when it cannot honour them.
        if (fields.TryGetValue("crit", out string? crit) && crit.Length > 0)
        {
            foreach (string key in crit.Split(','))
            {
                if (!KeyName.IsMatch(key))
                {
                    return VerifyResult.Fail("bad-parse", "crit not parseable");
                }
                // A critical key is honoured only if this build knows it for this kind or as a
                // budget extension. Any other key asks for a newer build.
                if (!(Known.TryGetValue(kind, out HashSet<string>? known) && known.Contains(key) || KnownExtensions.Contains(key)))
                {
                    return VerifyResult.Fail("needs-newer-version", "crit: " + key);
                }
            }
        }

        // Absent fields pass. Only present ones are checked. bad keeps the first failing key name.
        string? bad = Bad(fields, "issuedUtc", Timestamp) ?? Bad(fields, "serverTimeUtc", Timestamp) ?? Bad(fields, "releasedUtc", Timestamp);
        // An empty expiresUtc is allowed and means the licence has no expiry.
        if (fields.TryGetValue("expiresUtc", out string? expiry) && expiry.Length > 0 && !Timestamp.IsMatch(expiry))
        {
            bad ??= "expiresUtc";
        }
        if (fields.TryGetValue("isTrial", out string? trial) && trial is not ("true" or "false"))
        {
            bad ??= "isTrial";
        }
        bad ??= Bad(fields, "nonce", Nonce);
        if (fields.TryGetValue("status", out string? status) && status is not ("active" or "revoked"))
        {
            bad ??= "status";
        }
        foreach (string key in new[] { "sequence", "minimumSequence", "size" })
        {
            bad ??= Bad(fields, key, Integer);
        }
        bad ??= Bad(fields, "sha256", Sha256Hex);
        foreach (var (key, value) in fields)
        {
            // The pattern alone accepts any length. 9223372036854775808 matches it but overflows
            // Int64 and is refused.
            if (KnownExtensions.Contains(key) && (!Integer.IsMatch(value) || !InInt64(value)))
            {
                bad ??= key;
            }
        }
        if (bad != null)
        {
            return VerifyResult.Fail("bad-value", bad);
        }

        string? note = null;
        // Expiry does not fail verification: the result stays Ok and carries the note, so the
        // signed fields remain readable.
        if (kind == "licence" && fields.TryGetValue("expiresUtc", out string? licenceExpiry) && licenceExpiry.Length > 0 && DateTimeOffset.TryParse(licenceExpiry, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTimeOffset expiryTime) && expiryTime < now)
        {
            note = "entitlement-expired";
        }
        // A revoked status is also a successful verification with a note. The caller decides what
        // revocation means.
        if (kind == "status" && fields.TryGetValue("status", out string? statusValue) && statusValue == "revoked")
        {
            note = "revoked";
        }
        return new VerifyResult(true, null, null, note, kind, fields);
    }

    /// <summary>Validate one field against a pattern; null when fine, the key name otherwise.</summary>
    private static string? Bad(Dictionary<string, string> fields, string key, Regex pattern) =>
        !fields.TryGetValue(key, out string? value) || pattern.IsMatch(value) ? null : key;

    /// <summary>True when any trusted public key (X.509 SubjectPublicKeyInfo, base64) verifies the signature.</summary>
    private static bool AnyKeyVerifies(IReadOnlyList<string> publicKeys, byte[] payload, byte[] signature)
    {
        foreach (string publicKey in publicKeys)
        {
            // Empty or malformed keys are skipped, so one bad entry does not stop the others from
            // being tried.
            if (string.IsNullOrEmpty(publicKey))
            {
                continue;
            }
            try
            {
                using ECDsa ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
                // VerifyData expects the IEEE P1363 signature format by default, matching the
                // 64-byte check made earlier.
                if (ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256))
                {
                    return true;
                }
            }
            catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException)
            {
            }
        }
        return false;
    }

    #endregion

    #region Entitlements

    /// <summary>Verify a licence document locally: signature, machine match, expiry.</summary>
    public static LicenseCheck Check(SignedDocument? wire, string thisMachineId, DateTimeOffset now, DateTimeOffset? highWaterMark = null, IReadOnlyList<string>? publicKeys = null)
    {
        VerifyResult result = Verify(wire, "licence", now, publicKeys);
        if (!result.Ok)
        {
            // Only needs-newer-version maps to its own state. Every other failure reads as
            // Invalid, with no licence attached.
            return new LicenseCheck(result.Reason == "needs-newer-version" ? LicenseState.NewerVersionRequired : LicenseState.Invalid, null, result.Reason, result.Detail);
        }
        var license = License.FromFields(result.Fields!);

        // A clock more than a day behind the furthest time seen means the clock was turned back.
        if (highWaterMark is DateTimeOffset mark && now < mark.AddHours(-24))
        {
            // The tolerance is 24 hours. A mark at hour 100 refuses a now of hour 75 but accepts
            // hour 77. This check runs before the machine match.
            return new LicenseCheck(LicenseState.ClockTampered, license);
        }
        // Machine ids compare ignoring case. A licence for another machine still returns its
        // fields.
        if (!string.Equals(license.MachineId, thisMachineId, StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseCheck(LicenseState.WrongMachine, license);
        }

        // Expired: report it; the caller falls back to the free plan
        // (and the entitlements stay the free baseline).
        return new LicenseCheck(result.Note == "entitlement-expired" ? LicenseState.Expired : LicenseState.Active, license);
    }

    /// <summary>True when the decimal fits Int64 (the remaining canonical-integer range check).</summary>
    private static bool InInt64(string text) => long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _);

    #endregion
}
