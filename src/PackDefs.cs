/*
 * The parts of a pack that Pack.Load fills in and Pet reads: sprites, poses, characters, sounds,
 * events and behaviours. Each starts with the values that Pack.Load falls back to.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace MakerFriends {

    // One picture cut from a sheet; Foot is the point that stands on the ledge, in image pixels.
    internal sealed class SpriteDef {
        public string Name;
        public Bitmap Image;
        public PointF Foot;
        public double Scale = 1;
    }

    // Frames played in a loop at Fps, optionally with an overlay worn on the body.
    internal sealed class PoseDef {
        public double Fps = 8, Scale = 1;
        public List<SpriteDef> Frames = new List<SpriteDef>();
        public SpriteDef Overlay;
        public double OverlayWidth = 1.5;

        // The frame shown at time t (seconds); null with no frames.
        public SpriteDef FrameAt(double t) {
            if (Frames.Count == 0) return null;
            if (Fps <= 0) return Frames[0];
            long i = (long)Math.Floor(t * Fps) % Frames.Count;
            return Frames[(int)(i < 0 ? i + Frames.Count : i)];
        }
    }

    internal sealed class CharacterDef {
        public string Id, Name;
        public SpriteDef Sprite;
        public double Weight = 1, Speed = 1, Scale = 1;
        public string Turn;
        public double? Loner;
        public double PitchMul = 1, MouthMul = 1;
        public List<string> Tags = new List<string>();
        public Dictionary<string, PoseDef> Poses = new Dictionary<string, PoseDef>(StringComparer.OrdinalIgnoreCase);
    }

    // Exactly one of the three is set: other sound names to pick from, recorded samples, or a voice.
    internal sealed class SoundDef {
        public List<string> Alias;
        public float[] Samples;
        public VoiceSynth.Params Voice;
    }

    internal sealed class EventDef {
        public List<string> Sounds = new List<string>();
        public double Chance = 1;
    }

    internal sealed class BehaviorDef {
        public string Name, Kind = "idle";
        public double Weight = 1, Speed = 1, DurMin = 2, DurMax = 5;
        public string Pose, Sound, When = "always";
        public Json Raw = Json.Null;
    }
}
