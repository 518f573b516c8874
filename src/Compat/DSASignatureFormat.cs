namespace System.Security.Cryptography;

/// <summary>net48 has no DSASignatureFormat: the signature encodings ECDsa.VerifyData accepts.</summary>
internal enum DSASignatureFormat
{
    IeeeP1363FixedFieldConcatenation,
    Rfc3279DerSequence,
}
