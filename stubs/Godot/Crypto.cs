// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Random bytes, HMAC and constant-time comparison over System.Security.Cryptography.
using System.Security.Cryptography;

namespace Godot;

public class Crypto : RefCounted
{
    public Crypto() { }

    public byte[] GenerateRandomBytes(int size) => System.Security.Cryptography.RandomNumberGenerator.GetBytes(size);

    public byte[] HmacDigest(HashingContext.HashType hashType, byte[] key, byte[] msg) => hashType switch
    {
        HashingContext.HashType.Md5 => HMACMD5.HashData(key, msg),
        HashingContext.HashType.Sha1 => HMACSHA1.HashData(key, msg),
        _ => HMACSHA256.HashData(key, msg),
    };

    public bool ConstantTimeCompare(byte[] trusted, byte[] received)
        => CryptographicOperations.FixedTimeEquals(trusted, received);
}
