/*
 * Hashes a candidate string as UTF-8 with SHA-256, compares the digest in fixed time against one
 * stored digest, then wipes both temporary buffers.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZALDEREL.Checklist.Application.Services;

internal static class ServicePinVerifier
{
    // 94EDF28C6D6DA38FD35D7AD53E485307F89FBEAF120485C8D17A43F323DEEE71
    private static readonly byte[] ExpectedDigest = Convert.FromHexString(
        "94EDF28C6D6DA38FD35D7AD53E485307F89FBEAF120485C8D17A43F323DEEE71");

    public static bool Matches(string candidate)
    {
        var candidateBytes = Encoding.UTF8.GetBytes(candidate);
        var candidateDigest = SHA256.HashData(candidateBytes);
        try
        {
            // Both digests are 32 bytes, so the comparison's timing does not depend on where they
            // differ.
            return CryptographicOperations.FixedTimeEquals(candidateDigest, ExpectedDigest);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(candidateBytes);
            CryptographicOperations.ZeroMemory(candidateDigest);
        }
    }
}
