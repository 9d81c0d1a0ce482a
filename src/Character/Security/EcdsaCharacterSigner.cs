/*
 * Signs character data with ECDSA P-256 over SHA-256, using a private key kept per install in the
 * user key folder. LoadOrCreate reads the base64 PKCS#8 key if the file exists; otherwise it
 * generates a key and saves it. Signatures therefore only verify on an install that holds the same
 * key file.
 */
using System;

namespace QubeQraft.Character.Security;

/// <summary>ECDSA P-256 around a device-bound private key. Desktop.</summary>
public sealed class EcdsaCharacterSigner : ICharacterCrypto, IDisposable
{
    const string KeyFile = "user://keys/character_ec.pkcs8.b64";
    readonly System.Security.Cryptography.ECDsa _ecdsa;

    public static EcdsaCharacterSigner LoadOrCreate()
    {
        CharacterSecurity.KeyDir();
        var ecdsa = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        if (Godot.FileAccess.FileExists(KeyFile))
        {
            using var f = Godot.FileAccess.Open(KeyFile, Godot.FileAccess.ModeFlags.Read);
            var der = Convert.FromBase64String(f.GetAsText());
            // A corrupt or non-base64 file throws here, and CharacterSecurity catches that and
            // falls back to HMAC.
            ecdsa.ImportPkcs8PrivateKey(der, out _);
        }
        else
        {
            var der = ecdsa.ExportPkcs8PrivateKey();
            using var f = Godot.FileAccess.Open(KeyFile, Godot.FileAccess.ModeFlags.Write);
            f.StoreString(Convert.ToBase64String(der));
        }

        return new EcdsaCharacterSigner(ecdsa);
    }

    private EcdsaCharacterSigner(System.Security.Cryptography.ECDsa ecdsa) => _ecdsa = ecdsa;

    public string Scheme => "ECDSA-P256";

    public byte[] Sign(byte[] data) => _ecdsa.SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256);

    public bool Verify(byte[] data, byte[] signature)
    {
        // Empty or malformed signatures count as a failed check rather than an exception, so
        // callers only need to test the bool.
        if (signature == null || signature.Length == 0) return false;
        try
        {
            return _ecdsa.VerifyData(data, signature, System.Security.Cryptography.HashAlgorithmName.SHA256);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
    }

    public void Dispose() => _ecdsa.Dispose();
}
