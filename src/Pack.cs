/*
 * Reads a pet pack's pet.json through a PackSource and builds a Pack. Sprites are cut from their
 * sheets first, so poses and characters can resolve sprite names against them. Spawn, physics,
 * motion, chatter, sounds, events and behaviors follow, each falling back to a default when the
 * key is absent. A bad sprite, sound or pose reference only adds to Warnings. A wrong format, a
 * newer version or no usable sprites throws InvalidDataException. Wav.Decode turns recorded WAV
 * bytes into mono float samples at VoiceSynth.SampleRate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace MakerFriends {

    // The parsed pets.
    //
    //   "poses": { "rest": { "frames": ["idle"], "fps": 2 } }
    //
    // A pose's frames are sprite names.

    internal sealed class Pack {
        /// <summary>
        /// These initial values are the pack defaults: Load reads each key with the current value,
        /// or the same literal, as its fallback.
        /// </summary>
        public double        Scale      = 0.4;
        public bool          FacesRight = true;
        public int           SpawnCount = 3;

        /// <summary>
        /// Physics and motion fields are read in Load by passing the field itself as the default,
        /// so changing an initialiser changes what packs get when they omit that key.
        /// </summary>
        public double Gravity    = 2400, WalkSpeed = 55;
        public double ReachX = 340, ReachY = 300;
        public double ParachuteAfter = 280, ParachuteSpeed = 130;
        public double HardLanding    = 1500;

        public double Squash = 1, WalkBounce = 9, WalkStepRate = 3;
        public double Breathe = 0.025, Tilt = 5;
        public string Turn = "flip";
        /// <summary>
        /// Pack-wide Loner and Turn act as fallbacks; a CharacterDef carries its own nullable Loner
        /// and its own Turn string.
        /// </summary>
        public double Loner = 0.4, Anticipation = 0.12, TurnTime = 0.14;

        public double ChatterMin = 25, ChatterMax = 70;

        public string Origin;

        public Dictionary<string, SpriteDef> Sprites    = new Dictionary<string, SpriteDef>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, PoseDef>   Poses      = new Dictionary<string, PoseDef>(StringComparer.OrdinalIgnoreCase);
        public List<CharacterDef>            Characters = new List<CharacterDef>();

        public Dictionary<string, SoundDef>  Sounds    = new Dictionary<string, SoundDef>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, EventDef>  Events    = new Dictionary<string, EventDef>(StringComparer.OrdinalIgnoreCase);

        public List<BehaviorDef> Behaviors = new List<BehaviorDef>();
        public List<string>      Warnings  = new List<string>();

        /// <summary>
        /// ArrivePose and ParachutePose hold pose names only, or null, and are resolved later
        /// through PoseFor.
        /// </summary>
        public string Id, Name, Author, Description, ArrivePose, ParachutePose;

        /// <summary>
        /// These stay 0 unless the motion block sets them.
        /// </summary>
        public double IdleSway, IdleHopMin, IdleHopMax;

        public static Pack Load(PackSource src) {
            // Encoding.UTF8.GetString keeps a leading byte order mark as a character, so it is
            // trimmed before parsing.
            Json root = Json.Parse(Encoding.UTF8.GetString(src.Read("pet.json")).TrimStart('\uFEFF'));

            if (root["format"].Str() != "desktop-pet") throw new InvalidDataException("pet.json needs \"format\": \"desktop-pet\"");
            // A missing version counts as 1 and passes; only a value above 1 is rejected.
            if (root["version"].Num(1) > 1) throw new InvalidDataException("This pack needs a newer Maker Friends (format version " + root["version"].Num(0) + ")");

            Pack p = new Pack {
                Origin      = src.Label,
                Id          = root["id"].Str() ?? root["name"].Str("pet"),
                Name        = root["name"].Str("Pet"),
                Author      = root["author"].Str(""),
                Description = root["description"].Str(""),
                Scale       = root["scale"].Num(0.4),
                FacesRight  = root["facing"].Str("right") != "left",
            };

            // sprite sheets
            Dictionary<string, Bitmap> sheets = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
            // Caches each decoded sheet by file name, case-insensitively, so many sprites on one
            // sheet decode it only once.
            Func<string, Bitmap> openSheet = delegate (string file) {
                Bitmap b;
                if (!sheets.TryGetValue(file, out b)) {
                    using (MemoryStream ms = new MemoryStream(src.Read(file)))
                    using (Bitmap raw = new Bitmap(ms)) b = new Bitmap(raw);  // off the stream, which must not close first
                    sheets[file] = b;
                }
                return b;
            };

            string defaultSheet = root["sheet"].Str();
            foreach (KeyValuePair<string, Json> kv in root["sprites"].Props) {
                Json s = kv.Value;
                try {
                    Bitmap sheet = openSheet(s["file"].Str(defaultSheet));
                    // A crop rectangle is used only when "w" is present; otherwise the sprite is
                    // the whole sheet.
                    Rectangle r = s.Has("w")
                        ? new Rectangle((int)s["x"].Num(0), (int)s["y"].Num(0), (int)s["w"].Num(0), (int)s["h"].Num(0))
                        : new Rectangle(0, 0, sheet.Width, sheet.Height);
                    // Clips the crop to the sheet: x=100, w=80 on a 150-pixel-wide sheet leaves a
                    // width of 50.
                    r.Intersect(new Rectangle(0, 0, sheet.Width, sheet.Height));

                    Bitmap img = sheet.Clone(r, PixelFormat.Format32bppArgb);
                    // The default foot is bottom-centre in crop pixels: a 64x80 crop gives (32,
                    // 79).
                    PointF foot = s["foot"].IsArray
                        ? new PointF((float)s["foot"][0].Num(0), (float)s["foot"][1].Num(0))
                        : new PointF(r.Width / 2f, r.Height - 1);

                    p.Sprites[kv.Key] = new SpriteDef { Name = kv.Key, Image = img, Foot = foot, Scale = s["scale"].Num(1) };
                } catch (Exception e) { p.Warnings.Add("Sprite " + kv.Key + ": " + e.Message); }
            }
            // Each sprite owns its own cloned bitmap, so the shared sheets can be disposed here.
            foreach (Bitmap b in sheets.Values) b.Dispose();
            // This runs after the per-sprite catch, so a pack whose sprites all failed still
            // throws.
            if (p.Sprites.Count == 0) throw new InvalidDataException("The pack has no sprites");

            // poses
            foreach (KeyValuePair<string, Json> kv in root["poses"].Props) {
                // ParsePose returns null when no frame and no overlay resolved, so such a pose is
                // dropped instead of stored empty.
                PoseDef po = ParsePose(p, kv.Value);
                if (po != null) p.Poses[kv.Key] = po;
            }

            // characters
            foreach (Json ch in root["characters"].Items) {
                // The sprite name defaults to the character's id.
                string sprite = ch["sprite"].Str(ch["id"].Str());
                SpriteDef s;
                // A character without a resolvable sprite is skipped with a warning; the rest of
                // the cast still loads.
                if (sprite == null || !p.Sprites.TryGetValue(sprite, out s)) {
                    p.Warnings.Add("Character " + ch["id"].Str() + " has no sprite");
                    continue;
                }
                CharacterDef c = new CharacterDef {
                    Id     = ch["id"].Str(sprite),
                    Name   = ch["name"].Str(ch["id"].Str(sprite)),
                    Sprite = s,
                    Weight = ch["weight"].Num(1), Speed = ch["speed"].Num(1), Scale = ch["scale"].Num(1),
                    Turn   = ch["turn"].Str(),  Loner = ch.Has("loner") ? new double?(ch["loner"].Num(0.5)) : null,
                    PitchMul = ch["voice"]["pitch"].Num(1), MouthMul = ch["voice"]["mouth"].Num(1),
                    Tags = ch["tags"].Strings(),
                };
                // These per-character poses are looked up before the pack's in PoseFor.
                foreach (KeyValuePair<string, Json> kv in ch["poses"].Props) {
                    PoseDef po = ParsePose(p, kv.Value); if (po != null) c.Poses[kv.Key] = po;
                }
                p.Characters.Add(c);
            }
            // A pack may have one sprite and no cast; with more, sprites that are pose frames are no characters.
            if (p.Characters.Count == 0) {
                // With sprites cat, cat_walk and dog, and a pose whose frames are [cat_walk], the
                // cast becomes cat and dog; a lone sprite is always a character.
                foreach (SpriteDef s in p.Sprites.Values.Where(delegate (SpriteDef x) {
                    return p.Sprites.Count == 1 || !p.Poses.Values.Any(delegate (PoseDef po) { return po.Frames.Contains(x); });
                })) p.Characters.Add(new CharacterDef { Id = s.Name, Name = s.Name, Sprite = s });
            }

            Json spawn = root["spawn"];
            p.SpawnCount = (int)spawn["count"].Num(3);
            p.ArrivePose = spawn["arrive"].Str();

            Json ph = root["physics"];
            p.Gravity      = ph["gravity"].Num(p.Gravity);
            p.WalkSpeed    = ph["walkSpeed"].Num(p.WalkSpeed);
            { var rs = ph["jumpReach"].Range(p.ReachX, p.ReachY); p.ReachX = rs.Item1; p.ReachY = rs.Item2; }
            p.ParachuteAfter   = ph["parachuteAfter"].Num(p.ParachuteAfter);
            p.ParachutePose    = ph["parachutePose"].Str();
            p.ParachuteSpeed   = ph["parachuteSpeed"].Num(p.ParachuteSpeed);
            p.HardLanding      = ph["hardLanding"].Num(p.HardLanding);

            Json mo = root["motion"];
            p.Squash    = mo["squash"].Num(p.Squash);
            p.WalkBounce = mo["walkBounce"].Num(p.WalkBounce);
            p.WalkStepRate = mo["walkStepRate"].Num(p.WalkStepRate);
            p.Breathe   = mo["breathe"].Num(p.Breathe);
            p.Tilt      = mo["tilt"].Num(p.Tilt);
            // Anticipation is clamped to 0 to 0.5 and TurnTime to 0 to 1, so an anticipation of
            // 0.8 becomes 0.5.
            p.Anticipation = Math.Max(0, Math.Min(0.5, mo["anticipation"].Num(p.Anticipation)));
            p.TurnTime     = Math.Max(0, Math.Min(1, mo["turnTime"].Num(p.TurnTime)));
            p.Turn      = mo["turn"].Str() ?? p.Turn;
            p.Loner     = mo["loner"].Num(p.Loner);
            p.IdleSway  = mo["idleSway"].Num(p.IdleSway);
            Json hop = mo["idleHop"];
            // idleHop is either a [min, max] pair or one number spread by 40% each way: 10 gives 6
            // to 14. A single value of zero or less leaves both at 0.
            if (hop.Count >= 2) { p.IdleHopMin = hop[0].Num(0); p.IdleHopMax = hop[1].Num(0); }
            else if (hop.Num(0) > 0) { p.IdleHopMin = hop.Num(0) * 0.6; p.IdleHopMax = hop.Num(0) * 1.4; }
            { var ch = root["chatter"]["every"].Range(p.ChatterMin, p.ChatterMax); p.ChatterMin = ch.Item1; p.ChatterMax = ch.Item2; }

            // sounds
            foreach (KeyValuePair<string, Json> kv in root["sounds"].Props) {
                Json s = kv.Value;
                try {
                    // A string or array becomes Alias names, an object with "file" a decoded WAV,
                    // and any other object synthesiser parameters. Any exception here becomes a
                    // warning for that sound only.
                    if (s.IsArray || s.IsString) p.Sounds[kv.Key] = new SoundDef { Alias = s.Strings() };
                    else if (s.Has("file"))      p.Sounds[kv.Key] = new SoundDef { Samples = Wav.Decode(src.Read(s["file"].Str())) };
                    else                         p.Sounds[kv.Key] = new SoundDef { Voice = VoiceSynth.Params.From(s) };
                } catch (Exception e) { p.Warnings.Add("Sound " + kv.Key + ": " + e.Message); }
            }
            foreach (KeyValuePair<string, Json> kv in root["events"].Props) {
                Json e = kv.Value;
                // The object form carries sounds and a chance, defaulting to 1; the bare string or
                // array form sets only Sounds.
                p.Events[kv.Key] = e.IsObject
                    ? new EventDef { Sounds = e["sounds"].Strings(), Chance = e["chance"].Num(1) }
                    : new EventDef { Sounds = e.Strings() };
            }

            // behaviors
            foreach (Json b in root["behaviors"].Items) {
                // Duration defaults to a 2 to 5 range.
                var dur = b["duration"].Range(2, 5);
                // Kind and When are lower-cased here and Name defaults to the kind. Raw keeps the
                // whole JSON object.
                p.Behaviors.Add(new BehaviorDef {
                    Name     = b["name"].Str(b["kind"].Str("idle")),
                    Kind     = b["kind"].Str("idle").ToLowerInvariant(),
                    Weight   = b["weight"].Num(1),
                    Speed    = b["speed"].Num(1),
                    DurMin   = dur.Item1, DurMax = dur.Item2,
                    Pose     = b["pose"].Str(),
                    Sound    = b["sound"].Str(),
                    When     = b["when"].Str("always").ToLowerInvariant(),
                    Raw      = b,
                });
            }
            if (p.Behaviors.Count == 0) {   // a pack with no brain still moves
                // The fallback weights are 5, 3 and 2 for walk, idle and jump.
                p.Behaviors.Add(new BehaviorDef { Name = "walk", Kind = "walk", Weight = 5 });
                p.Behaviors.Add(new BehaviorDef { Name = "idle", Kind = "idle", Weight = 3 });
                p.Behaviors.Add(new BehaviorDef { Name = "jump", Kind = "jump", Weight = 2 });
            }
            return p;
        }

        /// <summary>
        /// Frames come from a bare string, else "frames", else "sprite". Names that miss are warned
        /// and skipped, so a pose can hold fewer frames than it lists. Fps defaults to 8 and the
        /// overlay width to 1.5.
        /// </summary>
        static PoseDef ParsePose(Pack p, Json pj) {
            PoseDef po = new PoseDef { Fps = pj["fps"].Num(8), Scale = pj["scale"].Num(1) };
            foreach (string f in pj.IsString ? pj.Strings() : (pj.Has("frames") ? pj["frames"].Strings() : pj["sprite"].Strings())) {
                SpriteDef s;
                if (p.Sprites.TryGetValue(f, out s)) po.Frames.Add(s); else p.Warnings.Add("Pose uses a missing sprite: " + f);
            }
            string overlay = pj.IsString ? null : pj["overlay"].Str();
            if (overlay != null) {
                SpriteDef s;
                if (p.Sprites.TryGetValue(overlay, out s)) { po.Overlay = s; po.OverlayWidth = pj["overlayWidth"].Num(1.5); }
                else p.Warnings.Add("Pose uses a missing overlay sprite: " + overlay);
            }
            return po.Frames.Count > 0 || po.Overlay != null ? po : null;
        }

        /// <summary>
        /// Looks in the character's own poses first, then the pack's, and returns null for a null
        /// or empty name or a miss.
        /// </summary>
        public PoseDef PoseFor(CharacterDef c, string name) {
            if (string.IsNullOrEmpty(name)) return null;
            PoseDef po;
            if (c.Poses.TryGetValue(name, out po)) return po;
            return Poses.TryGetValue(name, out po) ? po : null;
        }
    }

    // WAV in, samples out.  Whatever shape it arrives in it leaves at 44.1kHz
    // mono, which is how the mixer works.  A pack can ship a recorded voice
    // instead of synthesising one.
    internal static class Wav {
        public static float[] Decode(byte[] b) {
            // Requires at least 44 bytes with RIFF at offset 0 and WAVE at offset 8.
            if (b.Length < 44 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                throw new InvalidDataException("Only .wav files are supported");

            // Mono, VoiceSynth.SampleRate, 16-bit and format 1 apply when no fmt chunk comes
            // before data.
            int p = 12, chans = 1, rate = VoiceSynth.SampleRate, bits = 16, fmt = 1;
            int dataAt = -1, dataLen = 0;
            // Walks the chunks after the 12-byte header, each with an 8-byte id and size. The walk
            // stops at data, so a fmt chunk after it is never read.
            while (p + 8 <= b.Length) {
                string id = Encoding.ASCII.GetString(b, p, 4);
                int size = BitConverter.ToInt32(b, p + 4);
                if (size < 0) throw new InvalidDataException("WAV chunk size is invalid");
                if (id == "fmt ") {
                    // The size is checked against the remaining bytes before reading fields up to
                    // offset 24 in the chunk.
                    if (size < 16 || size > b.Length - p - 8) throw new InvalidDataException("WAV format chunk is truncated");
                    fmt = BitConverter.ToUInt16(b, p + 8);
                    chans = BitConverter.ToUInt16(b, p + 10);
                    rate = BitConverter.ToInt32(b, p + 12);
                    bits = BitConverter.ToUInt16(b, p + 22);
                    // In the extensible form the actual format tag sits 24 bytes into the chunk
                    // body, which needs a size of at least 26.
                    if (fmt == 0xFFFE && size >= 26) fmt = BitConverter.ToUInt16(b, p + 32);
                } else if (id == "data") { dataAt = p + 8; dataLen = Math.Min(size, b.Length - dataAt); break; }
                if (size > b.Length - p - 8) break;
                // Chunks are padded to an even length, so an odd size skips one extra byte.
                p += 8 + size + (size & 1);
            }
            if (dataAt < 0) throw new InvalidDataException("WAV has no data");
            if (chans < 1) throw new InvalidDataException("WAV has no channels");
            if (bits != 8 && bits != 16 && bits != 24 && bits != 32) throw new InvalidDataException("WAV sample size " + bits + " is not supported");
            if (rate <= 0) throw new InvalidDataException("WAV sample rate is invalid");

            int bytes = bits / 8;
            // A trailing partial frame is dropped: 16-bit stereo data of 1001 bytes gives 250
            // frames.
            int frames = dataLen / (bytes * chans);
            float[] mono = new float[frames];
            for (int i = 0; i < frames; i++) {
                double s = 0;
                for (int c = 0; c < chans; c++) {
                    int o = dataAt + (i * chans + c) * bytes;
                    // 8-bit samples are unsigned and centred on 128. 24-bit bytes are placed in
                    // the top of an int and shifted right 8, which sign-extends: 00 00 80 gives
                    // -8388608 and so -1.0. 32-bit data is read as float only for format 3,
                    // otherwise as an integer.
                    double v = fmt == 3 && bits == 32 ? BitConverter.ToSingle(b, o)
                             : bits == 8  ? (b[o] - 128) / 128.0
                             : bits == 16 ? BitConverter.ToInt16(b, o) / 32768.0
                             : bits == 24 ? ((b[o] << 8 | b[o + 1] << 16 | b[o + 2] << 24) >> 8) / 8388608.0
                             :              BitConverter.ToInt32(b, o) / 2147483648.0;
                    s += v;
                }
                // Channels are averaged into one sample per frame.
                mono[i] = (float)(s / chans);
            }
            if (rate == VoiceSynth.SampleRate) return mono;
            // At a 22050 Hz source, 1000 frames become 2000 at 44100.
            long outLen = (long)frames * VoiceSynth.SampleRate / rate;
            if (outLen > int.MaxValue) throw new InvalidDataException("WAV is too long at its sample rate");
            int outFrames = (int)outLen;
            float[] r = new float[outFrames];
            for (int i = 0; i < outFrames; i++) {
                // Linear interpolation between neighbouring source frames. At half the output
                // rate, i=3 maps to x=1.5, the mean of frames 1 and 2. Indices clamp to the last
                // frame at the end.
                double x = i * (double)rate / VoiceSynth.SampleRate; int n = (int)x; double f = x - n;
                float a = mono[Math.Min(frames - 1, n)], c = mono[Math.Min(frames - 1, n + 1)];
                r[i] = (float)(a + (c - a) * f);
            }
            return r;
        }
    }
}
