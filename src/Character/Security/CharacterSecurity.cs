/*
 * Chooses, once per process, the signer that signs and verifies characters. A QQ_CHAR_SECRET
 * environment variable forces HMAC with that secret, and Android and iOS use a stored HMAC key.
 * Other platforms use ECDSA, and fall back to HMAC if it throws.
 */
using System;
using Godot;

namespace QubeQraft.Character.Security;

/// <summary>Picks the signing backend for this game build.</summary>
public static class CharacterSecurity
{
    static ICharacterCrypto _instance;

    public static ICharacterCrypto Instance => _instance ??= Build();

    private static ICharacterCrypto Build()
    {
        var env = System.Environment.GetEnvironmentVariable("QQ_CHAR_SECRET");
        if (!string.IsNullOrEmpty(env)) return HmacCharacterSigner.FromSecret(env);

        if (OS.HasFeature("android") || OS.HasFeature("ios"))
            return HmacCharacterSigner.LoadOrCreate();

        try
        {
            return EcdsaCharacterSigner.LoadOrCreate();
        }
        catch (Exception e)
        {
            GD.PushWarning("Character security: ECDSA unavailable (" + e.Message + "); falling back to HMAC.");
            return HmacCharacterSigner.LoadOrCreate();
        }
    }

    /// <summary>
    /// Creates the key folder when needed; both signers call this before they read or write their
    /// key files.
    /// </summary>
    internal static string KeyDir()
    {
        if (!DirAccess.DirExistsAbsolute("user://keys")) DirAccess.MakeDirRecursiveAbsolute("user://keys");
        return "user://keys";
    }
}
