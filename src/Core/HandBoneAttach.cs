using Godot;

namespace QubeQraft.Core;

// Lets attached equipment move *with* the animated knight. The Meshy rig
// exposes per-hand bones ("Fist.R"/"Fist.L", "Hand.*") with no attachment
// point, so we hang a BoneAttachment3D on each side's hand bone and parent
// held/equipped meshes under it. Creature rigs / models we don't recognise
// return null and callers keep a static mount.
public static class HandBoneAttach
{
    public static BoneAttachment3D AttachToHand(Node3D modelRoot, bool left)
    {
        var sk = FindSkeleton(modelRoot);
        if (sk is null) return null;
        string side = left ? "l" : "r";
        int bone = FindHandBone(sk, side);
        if (bone < 0) return null;
        string name = "HandAttach" + (left ? "L" : "R");
        // Reuses an attachment already on the skeleton, so calling this repeatedly never stacks
        // duplicate mounts per side.
        var existing = sk.GetNodeOrNull<BoneAttachment3D>(name);
        if (existing is not null) return existing;
        var ba = new BoneAttachment3D { Name = name, BoneName = sk.GetBoneName(bone) };
        sk.AddChild(ba);
        return ba;
    }

    private static int FindHandBone(Skeleton3D sk, string side)
    {
        // The Meshy idle's pronating, raised wrist is the Fist bone; Hand is
        // dead level (which reads like the haft is still horizontal). Each bone
        // carries numbered weight slots ("Fist.R.003") — the un-numbered name
        // is often weightless, so match separators / no suffix only.
        string[] bases = { "Fist", "Hand", "Wrist" };
        foreach (var b in bases)
            foreach (var sep in new[] { ".", "_", "" })
            {
                // Exact names win first, tried in order Fist, Hand, Wrist, with ".", "_" or no
                // separator, e.g. "Fist.R", "Fist_R", "FistR".
                int idx = sk.FindBone(b + sep + side.ToUpperInvariant());
                if (idx >= 0) return idx;
            }
        // Fallback scan: first bone whose lowercase name contains fist or hand and ends with the
        // side letter; numbered slots like "fist.r.003" never match here.
        for (int i = 0; i < sk.GetBoneCount(); i++)
        {
            var n = sk.GetBoneName(i).ToLowerInvariant();
            if ((n.Contains("fist") || n.Contains("hand")) && n.EndsWith(side))
                return i;
        }
        // Negative result makes the caller return null instead of attaching.
        return -1;
    }

    // Models may be rooted with a scale; divide attachments by Scale.Y.
    public static float RootScale(Node3D modelRoot) => Mathf.Max(0.0001f, modelRoot?.Scale.Y ?? 1f);

    /// <summary>
    /// Depth-first; returns the first skeleton found, so a model with several skeletons uses the
    /// earliest in child order.
    /// </summary>
    private static Skeleton3D FindSkeleton(Node node)
    {
        if (node is Skeleton3D sk) return sk;
        foreach (var child in node.GetChildren())
        {
            var found = FindSkeleton(child);
            if (found is not null) return found;
        }
        return null;
    }
}
