// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
namespace Godot;

public class HashingContext : RefCounted
{
    public enum HashType
    {
        Md5 = 0,
        Sha1 = 1,
        Sha256 = 2
    }

    public HashingContext() { }
}
