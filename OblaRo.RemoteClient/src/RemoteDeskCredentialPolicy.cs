/*
 * Sets and checks a fixed RustDesk option profile and password through a caller-supplied runner
 * that returns an exit code and output. ApplyAsync validates the password, sets both options, sets
 * the password, then reads the options back through OptionsConfirmedAsync, checking cancellation
 * before each command. The digest helpers hash decoded ciphertext and compare hex digests in fixed
 * time. RecoveryMatches and Disposition combine these checks with id checks to accept a recovery
 * response or choose what to do with a stored credential.
 */
using System.Security.Cryptography;
using System.Text;
using OblaRo.Remote;

namespace OblaRo.RemoteClient;

/// <summary>
/// Fixed RustDesk option profile and credential checks.
/// </summary>
public static class RemoteDeskCredentialPolicy
{
    public const string VerificationMethod = "use-both-passwords";
    public const string ApproveMode = "both";

    /// <summary>
    /// Success needs exit code 0 and output that is exactly "Done!" after trimming, compared
    /// ordinally.
    /// </summary>
    public static bool PasswordApplied(int exitCode, string output) =>
        exitCode == 0 && string.Equals(output.Trim(), "Done!", StringComparison.Ordinal);

    public static bool OptionConfirmed(int exitCode, string output, string expected) =>
        exitCode == 0 && string.Equals(output.Trim(), expected, StringComparison.Ordinal);

    public static async Task<bool> OptionsConfirmedAsync(
        Func<string[], CancellationToken, Task<(int ExitCode, string Output)>> run,
        CancellationToken token)
    {
        // Options are read one at a time, and the first mismatch returns false without querying
        // the rest.
        foreach (var (option, expected) in new[] {
                     ("verification-method", VerificationMethod),
                     ("approve-mode", ApproveMode)
                 })
        {
            token.ThrowIfCancellationRequested();
            var result = await run(["--option", option], token);
            if (!OptionConfirmed(result.ExitCode, result.Output, expected)) return false;
        }

        return true;
    }

    /// <summary>Apply the fixed options, then the password, and confirm the
    /// options afterwards.</summary>
    public static async Task<bool> ApplyAsync(
        string password,
        Func<string[], CancellationToken, Task<(int ExitCode, string Output)>> run,
        CancellationToken token)
    {
        if (!ValidPassword(password)) return false;
        foreach (var (option, value) in new[] {
                     ("verification-method", VerificationMethod),
                     ("approve-mode", ApproveMode)
                 })
        {
            token.ThrowIfCancellationRequested();
            // Setting an option is judged by exit code only; its value is checked by the read-back
            // after the password step.
            if ((await run(["--option", option, value], token)).ExitCode != 0) return false;
        }

        token.ThrowIfCancellationRequested();
        var confirmed = await run(["--password", password], token);
        // Short-circuits, so the options are re-read only after the password was accepted.
        return PasswordApplied(confirmed.ExitCode, confirmed.Output) &&
               await OptionsConfirmedAsync(run, token);
    }

    /// <summary>
    /// Exactly 48 characters, each a hex digit in either case; null fails.
    /// </summary>
    public static bool ValidPassword(string? password) =>
        password is { Length: 48 } &&
        password.All(Uri.IsHexDigit);

    /// <summary>Return the SHA-256 digest of the decoded ciphertext bytes.</summary>
    public static string CiphertextSha256(string ciphertext)
    {
        byte[]? raw = null;
        try
        {
            raw = Convert.FromBase64String(ciphertext);
            // Only a decoded length of exactly 256 bytes is hashed, giving 64 uppercase hex
            // characters. Other lengths and invalid Base64 give an empty string, and the decoded
            // buffer is zeroed in every case.
            return raw.Length == 256
                ? Convert.ToHexString(SHA256.HashData(raw))
                : "";
        }
        catch (FormatException)
        {
            return "";
        }
        finally
        {
            if (raw is not null) CryptographicOperations.ZeroMemory(raw);
        }
    }

    public static bool SameDigest(string? expected, string? actual)
    {
        if (expected is not { Length: 64 } || actual is not { Length: 64 }) return false;
        byte[]? left = null;
        byte[]? right = null;
        try
        {
            // Hex decoding ignores case, so the uppercase and lowercase forms of one digest
            // compare equal; a non-hex character yields false.
            left = Convert.FromHexString(expected);
            right = Convert.FromHexString(actual);
            return CryptographicOperations.FixedTimeEquals(left, right);
        }
        catch (FormatException)
        {
            return false;
        }
        finally
        {
            if (left is not null) CryptographicOperations.ZeroMemory(left);
            if (right is not null) CryptographicOperations.ZeroMemory(right);
        }
    }

    /// <summary>
    /// The response must name the same pc and RustDesk id, and the id must be 6 to 20 ASCII digits.
    /// Its password must also pass ValidPassword, and its digest must match the ciphertext's; an
    /// invalid ciphertext gives an empty digest, which SameDigest rejects.
    /// </summary>
    public static bool RecoveryMatches(
        RemoteDeskCredentialRecovery response,
        string pcId,
        string remoteDeskId,
        string ciphertext)
        => response.pcId == pcId &&
           response.remoteDeskId == remoteDeskId &&
           remoteDeskId.Length is >= 6 and <= 20 &&
           remoteDeskId.All(char.IsAsciiDigit) &&
           ValidPassword(response.password) &&
           SameDigest(CiphertextSha256(ciphertext), response.ciphertextSha256);

    /// <summary>Bind the id and credential hashes into one fingerprint without
    /// keeping the native password itself.</summary>
    public static string NativeFingerprint(string identityHash, string credentialHash)
    {
        // Both inputs must be 64 characters, otherwise the result is empty. They are joined as
        // "identity|credential" and hashed.
        if (identityHash.Length is not 64 || credentialHash.Length is not 64) return "";
        var material = $"{identityHash}|{credentialHash}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    public static RemoteDeskCredentialDisposition Disposition(
        int verificationVersion,
        bool hasPendingPassword,
        string? verifiedId,
        string actualId,
        string? verifiedFingerprint,
        string actualFingerprint,
        bool optionsMatch)
    {
        // A recorded id that differs from the current one takes precedence: verified "123456"
        // against actual "654321" gives PreserveChanged even with a pending password.
        if (verifiedId is { Length: > 0 } && verifiedId != actualId)
            return RemoteDeskCredentialDisposition.PreserveChanged;
        // Anything not verified under version 2, or with a password still pending, is applied
        // again.
        if (verificationVersion != 2 || hasPendingPassword)
            return RemoteDeskCredentialDisposition.ApplyPending;
        // No recorded id also lands here, as do a fingerprint mismatch and options that did not
        // match.
        if (verifiedId != actualId ||
            !SameDigest(verifiedFingerprint, actualFingerprint) ||
            !optionsMatch)
            return RemoteDeskCredentialDisposition.PreserveChanged;
        return RemoteDeskCredentialDisposition.Verified;
    }
}
