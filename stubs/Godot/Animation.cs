// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Animations come only with imported models, which the stand-in does not load: a mixer's list
// is empty unless filled internally, and playing only records the current name.
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Animation : Resource
{
    public enum LoopModeEnum : long
    {
        None = 0,
        Linear = 1,
        Pingpong = 2,
    }

    public Animation() { }

    public float Length { get; set; } = 1f;
    public LoopModeEnum LoopMode { get; set; }
}

public partial class AnimationMixer : Node
{
    internal readonly Dictionary<string, Animation> Animations = new();

    internal AnimationMixer() { }

    public bool HasAnimation(StringName name) => Animations.ContainsKey(name.ToString());

    public Animation GetAnimation(StringName name) => Animations.GetValueOrDefault(name.ToString())!;

    public string[] GetAnimationList() => Animations.Keys.OrderBy(k => k, System.StringComparer.Ordinal).ToArray();
}

public partial class AnimationPlayer : AnimationMixer
{
    private string _current = "";

    public AnimationPlayer() { }

    public float SpeedScale { get; set; } = 1f;

    public string CurrentAnimation
    {
        get => _current;
        set
        {
            if (string.IsNullOrEmpty(value)) Stop();
            else Play(value);
        }
    }

    public void Play(StringName? name = null, double customBlend = -1, float customSpeed = 1f, bool fromEnd = false)
    {
        string n = name?.ToString() ?? "";
        if (n.Length == 0) n = _current;
        if (!HasAnimation(n))
        {
            GD.PushError($"Animation not found: {n}.");
            return;
        }
        _current = n;
    }

    public void Stop(bool keepState = false) => _current = "";
}
