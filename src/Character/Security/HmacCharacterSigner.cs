/*
 * Signs character data with HMAC-SHA256 through Godot's Crypto. The key is either the UTF-8 bytes
 * of a supplied secret or a 32-byte random key stored as base64 in the user key folder.
 * Verification recomputes the digest and compares it in constant time.
 */
using System;
using Godot;

namespace QubeQraft.Character.Security;

/// <summary>
/// HMAC-SHA256. Used on mobile, and whenever the QQ_CHAR_SECRET env var is present.
/// </summary>
public sealed class HmacCharacterSigner : ICharacterCrypto
{
    const string SecretFile = "user://keys/character_secret.b64";
    readonly byte[] _key;
    readonly Crypto _crypto = new();

    private HmacCharacterSigner(byte[] key) => _key = key;

    public static HmacCharacterSigner FromSecret(string secret) =>
        new(System.Text.Encoding.UTF8.GetBytes(secret));

    public static HmacCharacterSigner LoadOrCreate()
    {
        CharacterSecurity.KeyDir();
        if (FileAccess.FileExists(SecretFile))
        {
            using var f = FileAccess.Open(SecretFile, FileAccess.ModeFlags.Read);
            return new HmacCharacterSigner(Convert.FromBase64String(f.GetAsText()));
        }

        // If the file cannot be opened, f is null and the key is not saved. A restart then
        // generates a different key, so signatures made this session will no longer verify.
        var fresh = new Crypto().GenerateRandomBytes(32);
        using (var f = FileAccess.Open(SecretFile, FileAccess.ModeFlags.Write))
            f?.StoreString(Convert.ToBase64String(fresh));
        return new HmacCharacterSigner(fresh);
    }

    public string Scheme => "HMAC-SHA256";

    public byte[] Sign(byte[] data) => _crypto.HmacDigest(HashingContext.HashType.Sha256, _key, data);

    public bool Verify(byte[] data, byte[] signature)
    {
        if (signature == null) return false;
        var expected = Sign(data);
        return _crypto.ConstantTimeCompare(expected, signature);
    }
}
