// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Skeletons come only with imported models, which the stand-in does not load: the bone list is
// empty unless filled internally, and an attachment only holds its bone name.
using System.Collections.Generic;

namespace Godot;

public partial class Skeleton3D : Node3D
{
    internal readonly List<string> Bones = new();

    public Skeleton3D() { }

    public int GetBoneCount() => Bones.Count;

    public string GetBoneName(int boneIdx) => boneIdx >= 0 && boneIdx < Bones.Count ? Bones[boneIdx] : "";

    public int FindBone(string name) => Bones.IndexOf(name);
}

public partial class BoneAttachment3D : Node3D
{
    public BoneAttachment3D() { }

    public string BoneName { get; set; } = "";
}
