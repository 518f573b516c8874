using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using System.Security.Cryptography;

namespace SolriRen;

/// <summary>
/// Mono has no ECDsa of its own (System.Security.Cryptography.ECDsa.Create() throws there), and
/// net48 has no ImportFromPem: this stands in for it with BouncyCastle, with the members the
/// program calls. Being in the program's own namespace, it is found before the framework type of
/// the same name.
/// </summary>
internal sealed class ECDsa : IDisposable
{
    private ECPublicKeyParameters? _publicKey;

    private ECDsa() { }

    public static ECDsa Create() => new();

    /// <summary>Imports an EC public key from a "PUBLIC KEY" (SubjectPublicKeyInfo) PEM block.</summary>
    public void ImportFromPem(string input)
    {
        object? key;
        try { key = new PemReader(new StringReader(input)).ReadObject(); }
        catch (Exception ex) { throw new CryptographicException("The PEM text could not be read.", ex); }
        _publicKey = key as ECPublicKeyParameters
            ?? throw new ArgumentException("No supported key formats were found.", nameof(input));
    }

    public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
    {
        if (_publicKey is null) throw new CryptographicException("No key has been imported.");
        var signer = SignerUtilities.GetSigner(hashAlgorithm.Name
            + (signatureFormat == DSASignatureFormat.IeeeP1363FixedFieldConcatenation ? "withPLAIN-ECDSA" : "withECDSA"));
        signer.Init(false, _publicKey);
        signer.BlockUpdate(data, 0, data.Length);
        // A signature of the wrong length or encoding is a failed check, as in the framework.
        try { return signer.VerifySignature(signature); }
        catch (ArgumentException) { return false; }
    }

    /// <summary>Holds no unmanaged key handle, so there is nothing to release.</summary>
    public void Dispose() { }
}
