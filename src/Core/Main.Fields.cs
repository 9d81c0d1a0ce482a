/*
 * Holds the Main node's per-instance state: a random generator, a starting time-of-day fraction,
 * and integer counters mostly starting at -1.
 */
using System;
using Godot;

namespace QubeQraft.Core
{
    public partial class Main : Node3D
    {
        private readonly System.Random _rng = new();

        private double _timeOfDay = 0.30;

        private int _advView = -1;
        private int _advLastSetting = -1;

        private int _shotFrames = -1;
        private int _shotDelayFrames = 150;

        private int _autosaveStage = -1;
    }
}
