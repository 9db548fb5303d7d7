using System.Security.Cryptography;
using System.Text;

namespace MyRGB.Cloud;

/// <summary>Proof Key for Code Exchange (RFC 7636). The desktop has no secret to
/// embed, so the authorization code is useless without the verifier that never
/// leaves this process.</summary>
internal static class Pkce
{
    public static (string Verifier, string Challenge) Create()
    {
        // 48 random bytes give a 64-character verifier, which is inside the 43–128 length RFC 7636
        // allows.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(48));
        return (verifier, Challenge(verifier));
    }

    public static string Challenge(string verifier)
        => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// Base64url without padding, as RFC 7636 requires for both the verifier and the challenge.
    /// </summary>
    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
