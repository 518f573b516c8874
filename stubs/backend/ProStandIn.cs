// stubs/backend — stand-in for the licence and billing services behind the Pro routes. It never
// licenses: activation always answers 403, a purchase stays unpaid, the AI runtime is refused.
// It holds no signing key: the public key it names is a curve point found by hashing a fixed
// label, whose private key nobody knows, so no entitlement token can be made for it.
using System.Collections.Concurrent;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolriRen.Backend;

internal sealed class ProStandIn
{
    private readonly ConcurrentDictionary<Guid, string> _claims = new();
    private static readonly Lazy<string> PublicKeyPem = new(UnknownKeyPem);

    public Reply? Handle(string method, string path, string body)
    {
        switch (method + " " + path)
        {
            case "GET pro/config":
                return Reply.Json(new
                {
                    enabled = true,
                    purchaseConfigured = true,
                    maxDevices = 3,
                    signingKeyId = "stand-in",
                    signingPublicKeyPem = PublicKeyPem.Value
                });
            case "POST pro/purchase/start":
            {
                if (string.IsNullOrWhiteSpace(Field(body, "deviceId")))
                    return Reply.Text(400, "deviceId is required.");
                var claimId = Guid.NewGuid();
                var secret = Random(24, "0123456789abcdef");
                _claims[claimId] = secret;
                return Reply.Json(new
                {
                    claimId,
                    claimSecret = secret,
                    licenseKey = "WZP-" + Random(32, "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"),
                    checkoutUrl = "https://checkout.invalid/claim/" + claimId.ToString("N"),
                    expiresUtc = DateTimeOffset.UtcNow.AddMinutes(30)
                });
            }
            case "POST pro/purchase/status":
                // Known claims stay unpaid: this stand-in takes no payment.
                return Guid.TryParse(Field(body, "claimId"), out var id) && _claims.TryGetValue(id, out var known) &&
                       known == Field(body, "claimSecret")
                    ? Reply.Json(new { status = "pending", licenseId = (string?)null, completedUtc = (DateTimeOffset?)null })
                    : Reply.Text(404, "Unknown purchase claim.");
            case "POST pro/activate":
            case "POST pro/access/activate":
                return Reply.Text(403, "This licence key or access code is not active.");
            case "POST pro/deactivate":
            case "POST pro/access/deactivate":
                return Reply.Json(new { });
            case "POST pro/ai/runtime":
                return Reply.Text(403, "The AI runtime is only provided for an active Pro licence.");
            default:
                return null;
        }
    }

    private static string? Field(string body, string name)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            foreach (var p in doc.RootElement.EnumerateObject())
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    return p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
        }
        catch (JsonException) { }
        return null;
    }

    private static string Random(int length, string alphabet)
    {
        var bytes = new byte[length];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        return new string(bytes.Select(b => alphabet[b % alphabet.Length]).ToArray());
    }

    /// <summary>A P-256 public key (SubjectPublicKeyInfo PEM) with x = SHA-256 of a label and y its
    /// square root on the curve: a valid point with no known private key.</summary>
    private static string UnknownKeyPem()
    {
        var p = BigInteger.Parse("0FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF", System.Globalization.NumberStyles.HexNumber);
        var b = BigInteger.Parse("05AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B", System.Globalization.NumberStyles.HexNumber);
        using var sha = SHA256.Create();
        for (var counter = 0; ; counter++)
        {
            var x = Unsigned(sha.ComputeHash(Encoding.ASCII.GetBytes("backend stand-in: no private key " + counter))) % p;
            var rhs = ((BigInteger.ModPow(x, 3, p) - 3 * x + b) % p + p) % p;
            var y = BigInteger.ModPow(rhs, (p + 1) / 4, p);
            if (BigInteger.ModPow(y, 2, p) != rhs) continue;
            var der = new byte[] { 0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01, 0x06, 0x08,
                    0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07, 0x03, 0x42, 0x00, 0x04 }
                .Concat(Fixed32(x)).Concat(Fixed32(y)).ToArray();
            var base64 = Convert.ToBase64String(der);
            var lines = Enumerable.Range(0, (base64.Length + 63) / 64).Select(i => base64.Substring(i * 64, Math.Min(64, base64.Length - i * 64)));
            return "-----BEGIN PUBLIC KEY-----\n" + string.Join("\n", lines) + "\n-----END PUBLIC KEY-----";
        }
    }

    private static BigInteger Unsigned(byte[] bigEndian) => new(Enumerable.Reverse(bigEndian).Concat(new byte[] { 0 }).ToArray());

    private static byte[] Fixed32(BigInteger v)
    {
        var little = v.ToByteArray();
        var result = new byte[32];
        for (var i = 0; i < 32 && i < little.Length; i++) result[31 - i] = little[i];
        return result;
    }
}
