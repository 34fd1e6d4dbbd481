/*
 * Streams a file through SHA-256 and returns the digest as lowercase hex, so large downloads are
 * hashed without loading whole.
 */
namespace WelraRex.Core.Services;

// ──────────────────────────────────────────── mã kiểm tra SHA-256

public sealed partial class UpdateService
{
    private static async Task<string> Sha256OfAsync(string path, CancellationToken ct)
    {
        // await using closes the file even if hashing throws or is cancelled.
        await using var fs = File.OpenRead(path);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(fs, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
