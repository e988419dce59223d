/*
 * Drives one companion through a per-frame state machine: Update advances time, then stands, flies
 * or follows the cursor depending on mode, and Render paints the result into an offscreen canvas
 * that the pet's window shows at the foot position. While standing, behaviours are drawn by Choose
 * from the pack's weighted list, with music, nearby friends and the cursor steering the pick.
 * Jumps solve a ballistic arc to a reachable platform, optionally held through a crouch, and
 * landings return to Stand through Land. Sounds, floating notes and key-framed squash poses are
 * layered on top, each with its own timers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace MakerFriends
{
    /// <summary>
    /// One pet owns its window, its canvas, its scaled-bitmap cache and its random stream; Dispose
    /// closes the window and frees the canvas and each cached bitmap.
    /// </summary>
    sealed class Pet : IDisposable
    {
        public readonly Pack Pack;
        public readonly CharacterDef Character;
        private readonly World world;
        private readonly PetWindow win = new PetWindow();
        /// <summary>
        /// Seeded per pet in the constructor, so pets given different seeds make different choices.
        /// </summary>
        private readonly Random rng;

        // position is the foot centre; Y grows downward so gravity is +
        public double X, Y;
        /// <summary>
        /// Velocities in scene pixels per second.
        /// </summary>
        private double vx, vy;
        public int Dir = 1; // 1 = right
        /// <summary>
        /// The platform under the feet while standing; Land sets it, while StartAir and PickUp
        /// clear it.
        /// </summary>
        public Platform On;
        /// <summary>
        /// Left and top of the carrying window when last seen; UpdateStand shifts the pet by any
        /// difference so it rides a moved window.
        /// </summary>
        private int rideL, rideT; // window-surface provenance
        private enum Mode { Stand, Air, Parachute, Held }
        /// <summary>
        /// Starts as Air, so an unplaced pet is treated as falling.
        /// </summary>
        private Mode mode = Mode.Air;

        // behaviour
        private BehaviorDef beh;
        /// <summary>
        /// behT counts up toward behDur, and reaching it makes UpdateStand call Choose; lookNext is
        /// when a "look" behaviour next flips direction.
        /// </summary>
        private double behT, behDur, lookNext;
        /// <summary>
        /// Walk makes one step-off decision per edge approach and keeps it in these two flags until
        /// it turns round or Choose clears them.
        /// </summary>
        private bool stepOff, edgeDecided, sleeping;
        private string trickPose;

        // jump state
        private double airStartY; private bool airFromJump;

        // expression
        private double squash, squashV, walkPhase, face = 1, rot, rotV, t;
        /// <summary>
        /// voiceUntil ends the talking jiggle in Render; bumpCool is seconds until a bump reacts
        /// again; chatterAt is the next world time a standing pet may chatter.
        /// </summary>
        private double voiceUntil, bumpCool, chatterAt;
        /// <summary>
        /// Floating glyphs: birth in pet time t, horizontal offset as a fraction of sprite width,
        /// and the glyph; Render drops them after 1.4 s.
        /// </summary>
        private readonly List<(double birth, double x, string g)> notes = new List<(double, double, string)>();

        // sound rate limit: never play more than one sound per 0.3s
        private double nextSound, zNext;

        // animation keys: chained poses over a fixed time
        private double[][] keys; private double keysT, keysDur, keysAmp;
        /// <summary>
        /// Replaces any running key sequence; a zero amplitude or duration leaves the current one
        /// untouched.
        /// </summary>
        private void PlayKeys(double[][] k, double seconds, double amp)
        {
            if (amp <= 0 || seconds <= 0) return;
            keys = k; keysT = 0; keysDur = seconds; keysAmp = amp;
        }
        /// <summary>
        /// Returns width and height multipliers plus a lift as a fraction of image height. It finds
        /// the key segment holding normalized time u, smoothsteps the fraction, then blends toward
        /// neutral by amplitude. Example: BoingKeys at u 0.45 lies between the 0.3 and 0.6 keys, f
        /// is 0.5 both before and after smoothing, giving width 1.02, height 0.98 and lift 0.04 at
        /// amplitude 1.
        /// </summary>
        private (double w, double h, double dy) SampleKeys()
        {
            if (keys == null) return (1, 1, 0);
            double u = Math.Min(1, keysT / keysDur);
            int i = 0;
            while (i < keys.Length - 2 && u > keys[i + 1][0]) i++;
            var a = keys[i]; var b = keys[i + 1];
            // The Max guards against two keys sharing a time.
            double f = (u - a[0]) / Math.Max(1e-6, b[0] - a[0]);
            // L captures f, so it uses the smoothed value assigned on the next line.
            double L(int k) => a[k] + (b[k] - a[k]) * f;
            f = f * f * (3 - 2 * f);
            // Amplitude scales each channel's distance from neutral: a key width of 1.12 at
            // amplitude 0.5 gives 1.06.
            return (1 + (L(1) - 1) * keysAmp, 1 + (L(2) - 1) * keysAmp, L(3) * keysAmp);
        }

        // launch staging + throw physics
        private (double vx, double vy)? launch;
        /// <summary>
        /// When the staged launch velocity is released by UpdateStand.
        /// </summary>
        private double launchAt;
        private Point downAt;
        private double downTime;
        private bool mouseDown, dragged;
        private double grabDX, grabDY; // offset from cursor to foot
        /// <summary>
        /// Recent (time, X, Y) samples while held; UpdateHeld trims them to about the last 90 ms
        /// but keeps at least two, so Release can derive a throw velocity.
        /// </summary>
        private readonly Queue<(double, double, double)> trail = new Queue<(double, double, double)>();

        // anchor measurements for the current sprite canvas
        private Bitmap canvas;
        /// <summary>
        /// scaleBuilt is the K the canvas was sized for; -1 forces the first build.
        /// </summary>
        private double anchorX, anchorY, scaleBuilt = -1; // anchor: bottom-centre of canvas, scene px
        /// <summary>
        /// Keyed by sprite name and scale; emptied whenever the canvas is rebuilt for a new K.
        /// </summary>
        private readonly Dictionary<string, Bitmap> scaled = new Dictionary<string, Bitmap>();
        private bool hidden;
        /// <summary>
        /// -1 means no delayed arrival is pending; otherwise Update waits for this world time and
        /// then calls Arrive.
        /// </summary>
        private double arriveAt = -1;
        private double? arriveX;

        /// <summary>
        /// The first chatter is scheduled one random pack interval ahead, stretched by the user's
        /// chatter factor.
        /// </summary>
        public Pet(World world, Pack pack, CharacterDef ch, int seed)
        {
            this.world = world; Pack = pack; Character = ch;
            rng = new Random(seed);
            win.MouseDown += OnMouseDown;
            win.MouseUp += OnMouseUp;
            chatterAt = world.Now + Rand(pack.ChatterMin, pack.ChatterMax) * world.Settings.ChatterFactor;
        }

        private double Rand(double a, double b) => a + rng.NextDouble() * (b - a);
        /// <summary>
        /// K is the full sprite scale; Px is only the user and DPI part, used for physics distances
        /// and speeds so they follow the display but not per-character size.
        /// </summary>
        private double K => Pack.Scale * Character.Scale * world.Settings.Scale * world.DpiScale;
        private double Px => world.Settings.Scale * world.DpiScale;
        private double HalfWidth => Character.Sprite.Image.Width * K * 0.5;
        /// <summary>
        /// Excludes pets still waiting to arrive; other pets use this to decide whom to approach,
        /// bump or jump toward.
        /// </summary>
        public bool Standing => mode == Mode.Stand && arriveAt < 0 && On != null;

        // ---- arrival ----
        public void Arrive(double? atX = null)
        {
            var desktop = world.Desktop;
            // With a column given, its monitor is used, falling back to the first when none
            // matches; otherwise a random screen is picked.
            int mon = atX.HasValue ? Math.Max(0, desktop.MonitorForColumn(atX.Value, 0)) : rng.Next(desktop.Screens.Length);
            var r = desktop.WorkAreas[mon];
            // Random X within the middle 80% of the work area.
            X = atX ?? Rand(r.Left + r.Width * 0.1, r.Right - r.Width * 0.1);
            // Starts 20 px above the screen top, so the descent enters from off screen.
            Y = desktop.Screens[mon].Top - 20;
            Dir = rng.Next(2) == 0 ? -1 : 1;
            vx = 0; vy = 60; // little initial fall
            // A parachute descent happens only if the pack has an arrival pose for this character.
            mode = Pack.PoseFor(Character, Pack.ArrivePose) != null ? Mode.Parachute : Mode.Air;
            airStartY = Y; airFromJump = false;
            Show();
            Emit("arrive");
        }

        public bool Waiting => arriveAt >= 0;

        /// <summary>
        /// Until the time passes, Waiting is true and Update returns before doing anything.
        /// </summary>
        public void ArriveLater(double seconds, double? atX = null)
        {
            arriveAt = world.Now + seconds;
            arriveX = atX;
        }

        public void PlaceAt(double x, double y)
        {
            X = x; Y = y; vx = vy = 0;
            // airFromJump true keeps UpdateAir from opening the parachute or tilting with vx on
            // this drop.
            mode = Mode.Air; airStartY = Y; airFromJump = true;
            Show();
        }

        private void Show()
        {
            // Render follows so the window has content as soon as it is shown.
            if (!win.Visible) win.Show();
            Render();
        }

        public void Dispose()
        {
            win.Close(); win.Dispose();
            canvas?.Dispose();
            foreach (var b in scaled.Values) b.Dispose();
        }

        // ---- sound / vocabulary ----
        public void Emit(string evt, bool notesOnly = false)
        {
            // Unknown events and events without sounds stay silent; Chance is per emission, so
            // 0.25 plays about one time in four.
            if (!Pack.Events.TryGetValue(evt, out var er) || er.Sounds.Count == 0) return;
            if (rng.NextDouble() > er.Chance) return;
            PlaySound(er.Sounds[rng.Next(er.Sounds.Count)]);
        }

        public void PlaySound(string name)
        {
            // Requests inside the 0.3 s window after a played sound are dropped, not queued.
            if (world.Now < nextSound) return;
            double len = world.Play(this, name);
            // A non-positive length means nothing played, so the cooldown, voice jiggle and note
            // are skipped.
            if (len <= 0) return;
            nextSound = world.Now + 0.3;
            voiceUntil = world.Now + len;
            // Each played sound spawns one note glyph offset between -0.1 and 0.35 of the sprite
            // width.
            notes.Add((t, Rand(-0.1, 0.35), new[] { "♪", "♫", "♩", "♬" }[rng.Next(4)]));
        }

        private void PlayCue(string cue)
        {
            if (string.IsNullOrEmpty(cue)) return;
            // A cue naming a pack event goes through Emit with its chance; any other cue is
            // treated as a sound name.
            if (Pack.Events.ContainsKey(cue)) Emit(cue);
            else PlaySound(cue);
        }

        // ---- input ----
        private void OnMouseDown(object s, MouseEventArgs e)
        {
            // Right click opens the world menu at the cursor; only the left button starts
            // click-or-drag tracking.
            if (e.Button == MouseButtons.Right) { world.ShowMenu(this, Cursor.Position); return; }
            if (e.Button != MouseButtons.Left) return;
            mouseDown = true; dragged = false;
            downAt = Cursor.Position; downTime = world.Now;
            // Offset from cursor to foot; PickUp replaces it with a fixed grip once dragging
            // starts.
            grabDX = downAt.X - X; grabDY = downAt.Y - Y;
        }

        private void OnMouseUp(object s, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || !mouseDown) return;
            mouseDown = false;
            // A press that never travelled far enough to become a drag is a poke; a drag ends in a
            // throw.
            if (dragged) Release();
            else Poke();
        }

        private void Poke()
        {
            Emit("poke");
            // Boing keys plus a negative kick to the squash spring, which first makes the body
            // taller and narrower before it wobbles back.
            PlayKeys(BoingKeys, 0.5, Pack.Squash);
            squashV = -3 * Pack.Squash; // squash-stretch on click
            Dir = Cursor.Position.X < X ? -1 : 1;
            // sometimes hop in place
            if (mode == Mode.Stand && rng.NextDouble() < 0.4)
            {
                // Upward kick; StartAir(false) treats the hop like a fall, so a long drop
                // afterwards can still open the parachute.
                vy = -380 * Math.Sqrt(Px);
                vx = 0;
                StartAir(false);
            }
        }

        private void PickUp()
        {
            dragged = true;
            mode = Mode.Held;
            On = null;
            sleeping = false; trickPose = null;
            // The grip sits three quarters of the way up the sprite, so the cursor holds the body
            // near the top and the feet hang below.
            grabDX = 0; grabDY = -Character.Sprite.Image.Height * K * 0.75;
            // Cancels a staged jump so a crouch cannot launch after the drop.
            launch = null;
            trail.Clear();
            Emit("pickup");
        }

        private void Release()
        {
            // THROW physics: velocity from last ~90ms of cursor movement
            double vx = 0, vy = 0;
            // With fewer than two samples the pet simply drops.
            if (trail.Count >= 2)
            {
                var first = trail.Peek(); var last = trail.Last();
                // At least one 60 Hz frame, so near-identical timestamps cannot produce huge
                // speeds.
                double dt = Math.Max(0.016, last.Item1 - first.Item1);
                // Example: samples (1.00 s, 100, 200) and (1.05 s, 160, 170) give vx 1200 and vy
                // -600, a speed of about 1342 px/s, which is under the 3200 cap at Px 1 and above
                // 700, so "toss" plays.
                vx = (last.Item2 - first.Item2) / dt;
                vy = (last.Item3 - first.Item3) / dt;
            }
            double cap = 3200 * Px;
            double speed = Math.Sqrt(vx * vx + vy * vy);
            // Both components are scaled by the same factor, so the direction survives the cap.
            if (speed > cap) { vx *= cap / speed; vy *= cap / speed; speed = cap; }
            this.vx = vx; this.vy = vy;
            StartAir(false);
            if (speed > 700 * Px) Emit("toss");
        }

        // ---- AI ----
        private void Choose()
        {
            // Clears per-behaviour flags so nothing carries over from the previous behaviour.
            sleeping = false; trickPose = null;
            stepOff = false; edgeDecided = false;
            var music = world.MusicPlaying;
            // A social move takes precedence, and the pack list is not consulted when one is
            // picked.
            if (SocialChoice(music)) return;
            // Music-only behaviours while music plays, the rest otherwise; zero weights never
            // enter.
            var pool = Pack.Behaviors.Where(b => b.Weight > 0 && (b.When == "music") == music).ToList();
            // The built-in dance stands in when music plays and the pack marks nothing for music.
            if (music && pool.Count == 0) pool.Add(DefaultDance);
            if (pool.Count == 0) pool = Pack.Behaviors.Where(b => b.Weight > 0 && b.When != "music").ToList();
            // weighted random draw
            double total = pool.Sum(b => b.Weight);
            // Weighted draw: weights are subtracted until r crosses zero. With weights 1 and 3 and
            // r 2.5, the first leaves 1.5 and the second leaves -1.5, so the second wins;
            // defaulting to the last covers rounding that leaves r slightly positive.
            double r = rng.NextDouble() * total;
            beh = pool.Count > 0 ? pool[pool.Count - 1] : null;
            foreach (var b in pool) { r -= b.Weight; if (r <= 0) { beh = b; break; } }
            // Duration is drawn uniformly between DurMin and DurMax.
            behT = 0; behDur = beh == null ? 2.0 : Rand(beh.DurMin, beh.DurMax);

            // With nothing to draw from (only music behaviours and no music) the pet rests its 2 s.
            if (beh == null) { Rest(behDur); return; }
            // Kinds that cannot start (no platform in reach, no cursor near, no friend on this
            // platform) become a 1 s rest and skip the behaviour's sound cue.
            switch (beh.Kind)
            {
                // A walk starts in the opposite direction half the time.
                case "walk": if (rng.NextDouble() < 0.5) Dir = -Dir; break;
                case "jump": if (!Jump()) { Rest(1.0); return; } break;
                // The first z appears a second later.
                case "sleep": sleeping = true; zNext = world.Now + 1.0; Emit("sleep"); break;
                case "trick": trickPose = beh.Pose; break;
                case "chase": if (!CursorNearby(out _)) { Rest(1.0); return; } break;
                case "visit": if (NearestFriend() == null) { Rest(1.0); return; } break;
            }
            PlayCue(beh.Sound);
        }

        /// <summary>
        /// A per-character value overrides the pack's.
        /// </summary>
        public double Loner => Character.Loner ?? Pack.Loner;

        // ---- social flock behaviour ----
        // The nearest standing friend anywhere in the world; null if there is no one else
        // in this world at all.
        private Pet NearestFriendAnywhere(out double dist)
        {
            Pet best = null; dist = double.MaxValue;
            foreach (var p in world.Pets)
            {
                if (p == this || !p.Standing) continue;
                // Vertical gaps count 1.5 times, so 100 px across and 40 px down scores 160.
                double d = Math.Abs(p.X - X) + Math.Abs(p.Y - Y) * 1.5;
                if (d < dist) { dist = d; best = p; }
            }
            return best;
        }

        // at the friend's feet on the same platform
        private bool CloseTo(Pet o) =>
            o != null && o.Standing && On != null && o.On.Same(On) && Math.Abs(o.X - X) < (HalfWidth + o.HalfWidth) * 1.6;

        // Sometimes the next behaviour is to find a friend. Returns true if one was chosen.
        // Music rounds turn into a crowd (higher odds); a loner resists, and a loner already
        // close to the group sometimes backs off a pace.
        private bool SocialChoice(bool music)
        {
            // Loner is clamped to 0..1 and inverted: Loner 0.5 gives sociable 0.5.
            double sociable = 1 - Math.Max(0, Math.Min(1, Loner));
            var friend = NearestFriendAnywhere(out _);
            if (friend == null) return false;
            bool close = CloseTo(friend);
            // With sociable 0.5 the chance is 0.45 during music and 0.075 otherwise; squaring
            // keeps loners from seeking company without music.
            if (!close && rng.NextDouble() < (music ? 0.9 * sociable : 0.3 * sociable * sociable))
            {
                // The cooldown is zeroed so the first Gather frame may try a jump.
                gatherWith = friend; gatherJumpCool = 0;
                beh = new BehaviorDef { Name = "find a friend", Kind = "gather",
                    When = music ? "music" : "always", Speed = music ? 1.5 : 1.15, Raw = Json.Null };
                // Gather ends this early once the pet is close.
                behT = 0; behDur = music ? 10 : 7; return true;
            }
            // With sociable 0.5 this is 0.35 times 0.25, about 0.09; a fully sociable pet never
            // backs away.
            if (close && !music && rng.NextDouble() < 0.35 * (1 - sociable) * (1 - sociable))
            {
                // Faces away from the friend.
                Dir = friend.X < X ? 1 : -1;
                // a brief, slightly brisk stride away
                beh = new BehaviorDef { Name = "some space", Kind = "walk", Speed = 1.1, Raw = Json.Null };
                behT = 0; behDur = Rand(2, 4); return true;
            }
            return false;
        }

        // Walk toward the chosen friend until at their feet: jump toward friends on other
        // platforms, step off a platform to reach one below, face them as it arrives, and
        // end the behaviour early.
        private void Gather(double dt)
        {
            var f = gatherWith;
            // The target is re-picked if it stopped standing (held, airborne, waiting) or is this
            // pet.
            if (f == null || !f.Standing || f == this)
            {
                f = gatherWith = NearestFriendAnywhere(out _);
                // Nobody left, so the behaviour ends this frame.
                if (f == null) { behT = behDur; walkPhase = 0; return; }
            }
            // Arrived: faces the friend and ends the behaviour.
            if (CloseTo(f)) { Dir = f.X < X ? -1 : 1; behT = behDur; walkPhase = 0; return; }
            gatherJumpCool -= dt;
            // On another platform, a jump is tried at most every 1.5 s; a successful one ends this
            // frame's work.
            if (!f.On.Same(On))
            {
                if (gatherJumpCool <= 0)
                {
                    gatherJumpCool = 1.5;
                    if (Jump(f)) return;
                }
                // A friend lower by more than 20 Px forces a step-off at the next edge, bypassing
                // Walk's coin flip.
                if (f.Y > Y + 20 * Px) { stepOff = true; edgeDecided = true; } // step off the platform
            }
            Dir = f.X < X ? -1 : 1;
            // Walking also continues after a failed jump attempt.
            Walk(dt, beh.Speed);
        }
        private Pet gatherWith;
        /// <summary>
        /// Seconds until Gather may try another jump.
        /// </summary>
        private double gatherJumpCool;
        // a dance interrupted by a hop, resumed on landing
        private (BehaviorDef b, double t, double dur)? pendingDance;

        private void Rest(double seconds)
        {
            // The name "rest" exempts this from the music-change interruption in UpdateStand.
            beh = new BehaviorDef { Kind = "idle", Name = "rest" };
            behT = 0; behDur = seconds;
        }

        private bool CursorNearby(out double cx)
        {
            Native.GetCursorPos(out var p);
            cx = p.X;
            // True when the cursor is within 200 px beyond either end of the platform and within
            // 600 Px vertically; false with no platform.
            return On != null && p.X >= On.X1 - 200 && p.X <= On.X2 + 200 && Math.Abs(p.Y - Y) < 600 * Px;
        }

        // pick a platform in jump range
        private bool Jump(Pet toward = null)
        {
            // Manhattan distance to the friend; only called when toward is set.
            double FriendDist(double x, double y) => Math.Abs(x - toward.X) + Math.Abs(y - toward.Y);
            double reachX = Pack.ReachX * Px, reachY = Pack.ReachY * Px;
            // Keeps landing spots clear of platform ends.
            double inset = HalfWidth * 0.6 + 6;
            var cands = new List<(Platform p, double x, double w)>();
            double beforeDist = toward != null ? FriendDist(X, Y) : 0;
            foreach (var p in world.Desktop.Platforms)
            {
                // Skips the current platform and ones too narrow for the inset.
                if (p.Same(On)) continue;
                if (p.X2 - p.X1 < inset * 2 + 10) continue;
                double dy = p.Y - Y;
                // Negative dy is above: accepts up to reachY above and 0.6 reachY below, but
                // nothing within 20 px vertically.
                if (dy < -reachY || dy > reachY * 0.6 || Math.Abs(dy) < 20) continue;
                // "friend" jumps land beside offset from the friend's edge, on a platform
                // between here and the friend, moving closer
                double tx = toward != null
                    ? toward.X + (toward.X < X ? 1 : -1) * (HalfWidth + toward.HalfWidth)
                    : X + Rand(-60, 60) * Px;
                // The target is clamped into the platform's usable span.
                double ax = Math.Max(p.X1 + inset, Math.Min(p.X2 - inset, tx));
                if (Math.Abs(ax - X) > reachX) continue;
                if (toward != null)
                {
                    // Weight is 6 on the friend's own platform and 1 elsewhere, divided by 1 +
                    // d/(100 Px), so d of 100 px at Px 1 halves it; a hop must also cut the
                    // remaining distance by at least 20%.
                    double d = FriendDist(ax, p.Y);
                    if (d > beforeDist * 0.8) continue;
                    // same platform as the friend reads best; the rest of a route is a touch
                    // more likely the closer they already are
                    cands.Add((p, ax, (toward.On != null && p.Same(toward.On) ? 6.0 : 1.0)
                        / (1 + d / (100 * Px))));
                    continue;
                }
                // A wanderer aims within 60 Px of its current X, weighting upward jumps three
                // times.
                cands.Add((p, ax, dy < 0 ? 3.0 : 1.0)); // prefer going up
            }
            if (cands.Count == 0) return false;
            double total = cands.Sum(c => c.w);
            double r = rng.NextDouble() * total;
            var pick = cands[0];
            // Same weighted draw as in Choose.
            foreach (var c in cands) { r -= c.w; if (r <= 0) { pick = c; break; } }
            double g = Pack.Gravity * Px;
            double dyT = pick.p.Y - Y;
            // The apex is 70 Px above the higher of start and target.
            double rise = Math.Max(0, -dyT) + 70 * Px; // clear the landing platform
            // t1 is the rise to the apex and t2 the fall from the apex down to the target height.
            double t1 = Math.Sqrt(2 * rise / g);
            double t2 = Math.Sqrt(2 * (rise + dyT) / g);
            vy = -Math.Sqrt(2 * g * rise);
            // Example with gravity 2000 at Px 1, a target 100 px higher and 200 px across: rise
            // 170, t1 about 0.41 s, t2 about 0.26 s, vy about -825 and vx about 295.
            vx = (pick.x - X) / (t1 + t2);
            Dir = vx < 0 ? -1 : 1;
            if (Pack.Anticipation > 0)
            {
                // The pet stays standing while the crouch keys span the anticipation time;
                // UpdateStand launches when launchAt passes.
                launch = (vx, vy); vx = vy = 0; // hold the launch impulse through the crouch
                launchAt = world.Now + Pack.Anticipation;
                PlayKeys(CrouchKeys, Pack.Anticipation, Pack.Squash);
                return true;
            }
            // Without a crouch the stretch impulse and takeoff happen at once.
            squashV = 6;
            StartAir(true);
            Emit("jump");
            return true;
        }

        /// <summary>
        /// Shared entry into flight: it clears platform, sleep and trick, and records the start
        /// height for the parachute check.
        /// </summary>
        private void StartAir(bool fromJump)
        {
            mode = Mode.Air; On = null;
            airStartY = Y; airFromJump = fromJump;
            sleeping = false; trickPose = null;
        }

        private void Land(Platform p)
        {
            // vy before zeroing measures the impact.
            double impact = vy;
            Y = p.Y; On = p;
            vx = 0; vy = 0; rot = 0; rotV = 0;
            // Records the window's position so UpdateStand can carry the pet with it.
            if (p.Window != IntPtr.Zero && world.Desktop.Rects.TryGetValue(p.Window, out var r))
            { rideL = r.Left; rideT = r.Top; }
            bool parachuted = mode == Mode.Parachute;
            mode = Mode.Stand;
            // Example: an impact of 800 at Px 1 gives imp 0.5, squash 0.25 times Squash and a key
            // amplitude of 0.7 times Squash.
            double imp = Math.Min(1.2, impact / (1600 * Math.Sqrt(Px)));
            squash = imp * 0.5 * Pack.Squash;
            PlayKeys(LandKeys, 0.45, Math.Min(1.0, imp * 1.4) * Pack.Squash);
            // A hop that interrupted a dance lands without the "land" sound.
            if (impact > Pack.HardLanding * Math.Sqrt(Px)) Emit("hardLanding");
            else if (impact > 250 && pendingDance == null) Emit("land");
            // Resumes the saved dance clock if music still plays; otherwise rests, for a fixed 1.2
            // s after a parachute.
            if (pendingDance != null && world.MusicPlaying)
            {
                // the jump itself founded the dance: back to it the moment they land
                beh = pendingDance.Value.b; behT = pendingDance.Value.t;
                behDur = pendingDance.Value.dur;
                squash = 0.3;
            }
            else Rest(parachuted ? 1.2 : Rand(0.3, 1.0));
            // Cleared either way, so a stale dance cannot resume on a later landing.
            pendingDance = null;
        }

        // ---- per-frame ----
        public void Update(double dt)
        {
            // Nothing runs, not even rendering, until the delayed arrival happens.
            if (arriveAt >= 0)
            {
                if (world.Now < arriveAt) return;
                arriveAt = -1;
                Arrive(arriveX);
            }
            // Pet-local animation time; it advances from arrival on, including while hidden.
            t += dt;

            // hide while a fullscreen app covers this monitor (never while being held)
            var desktop = world.Desktop;
            // The monitor under the foot; a position off every monitor counts as not fullscreen.
            int mon = desktop.MonitorForColumn(X, Y);
            bool fs = mon >= 0 && mon < desktop.Fullscreen.Length && desktop.Fullscreen[mon] && mode != Mode.Held;
            if (fs != hidden)
            {
                hidden = fs;
                // Hidden pets return before physics, so they freeze in place until the monitor
                // clears.
                if (fs) win.Hide(); else win.Show();
            }
            if (hidden) return;

            // promote click → drag once the cursor travels
            if (mouseDown && !dragged)
            {
                var p = Cursor.Position;
                // More than 6 px of Manhattan travel turns the press into a pickup.
                if (Math.Abs(p.X - downAt.X) + Math.Abs(p.Y - downAt.Y) > 6) PickUp();
            }
            // button released outside our window while held
            if (mouseDown && (Control.MouseButtons & MouseButtons.Left) == 0)
            {
                // Polling the button catches a release the window never received; an undragged
                // press ending this way is dropped without a poke.
                mouseDown = false;
                if (dragged) Release();
            }

            // Parachute goes to UpdateAir together with Air.
            switch (mode)
            {
                case Mode.Stand: UpdateStand(dt); break;
                case Mode.Held: UpdateHeld(dt); break;
                default: UpdateAir(dt); break;
            }

            // animation keys advance and expire
            if (keys != null && (keysT += dt) >= keysDur) keys = null;

            // facing turns smoothly through zero; an "instant" turn flips in one frame
            double turnRate = string.Equals(string.IsNullOrEmpty(Character.Turn) ? Pack.Turn : Character.Turn, "instant", StringComparison.OrdinalIgnoreCase)
                || Pack.TurnTime <= 0 ? 2.0 : dt / Pack.TurnTime * 2.0;
            // face travels from -1 to 1 over TurnTime: at TurnTime 0.2 and dt 0.016 it moves 0.16
            // per frame, about 12 frames for a full turn.
            face = Dir > 0 ? Math.Min(1, face + turnRate) : Math.Max(-1, face - turnRate);
            // settling out of a dance eases back to square rather than snapping
            if (!(beh?.Kind == "dance" && mode == Mode.Stand)) danceTilt *= Math.Pow(0.02, dt);

            // spring-damped squash: displacement accelerates at
            // (-260·squash - 13·squashV), giving the wobbly overshoot that sells "jelly"
            squash += squashV * dt;
            // Position updates before velocity, so each frame moves by the previous frame's spring
            // velocity.
            squashV += (-260 * squash - 13 * squashV) * dt;
            rotV += (-120 * rot - 10 * rotV) * dt;

            if (mode == Mode.Stand && world.Now >= chatterAt)
            {
                // The next chatter is scheduled even when asleep, so sleeping only skips this
                // turn.
                chatterAt = world.Now + Rand(Pack.ChatterMin, Pack.ChatterMax) * world.Settings.ChatterFactor;
                if (!sleeping) Emit("chatter");
            }
            if (sleeping && world.Now >= zNext)
            {
                // One z every 1.4 s.
                zNext = world.Now + 1.4;
                notes.Add((t, Rand(0.05, 0.3), "z"));
            }

            // Counts down without a floor; BumpInto and GetBumped reset it to 4.
            bumpCool -= dt;
            Render();
        }

        private void UpdateHeld(double dt)
        {
            var p = Cursor.Position;
            // Cursor minus the grip offset gives the foot position.
            double nx = p.X - grabDX, ny = p.Y - grabDY;
            // Horizontal drag speed in px/s; the dt floor avoids dividing by near zero.
            double dragSp = (nx - X) / Math.Max(dt, 0.001);
            X = nx; Y = ny;
            trail.Enqueue((world.Now, X, Y));
            while (trail.Count > 2 && world.Now - trail.Peek().Item1 > 0.09) trail.Dequeue();
            // dragged-along tilt
            rotV += (-dragSp * 0.004 - rot * 2) * dt * 60;
            // Drag speed pushes rotV against the motion while a spring pulls rot back, both scaled
            // to 60 fps; the lean is clamped to 40 degrees either way.
            rot = Math.Max(-40, Math.Min(40, rot + rotV * dt));
            // Facing follows the drag only above 30 px/s, so small jitter does not flip it.
            if (Math.Abs(dragSp) > 30) Dir = dragSp < 0 ? -1 : 1;
        }

        private void UpdateAir(double dt)
        {
            var desktop = world.Desktop;
            double grav = Pack.Gravity * Px;
            if (mode == Mode.Parachute)
            {
                // vy eases toward the parachute speed at rate 3 per second, about 95% of the way
                // within a second.
                double target = Pack.ParachuteSpeed * Px;
                vy += (target - vy) * Math.Min(1, dt * 3);
                // Horizontal speed keeps 40% per second while a sine drift and a rocking tilt
                // play.
                vx *= Math.Pow(0.4, dt);
                vx += Math.Sin(t * 1.3) * 25 * Px * dt; // drift
                rot = Math.Sin(t * 2.1) * 7;
            }
            else
            {
                vy += grav * dt;
                // Keeps 85% of horizontal speed per second.
                vx *= Math.Pow(0.85, dt); // slight air resistance
                // Falls and throws tilt with horizontal speed: 1000 px/s gives 12 degrees, capped
                // at 30; jumps keep their current rot.
                if (!airFromJump) rot = Math.Max(-30, Math.Min(30, vx * 0.012));
                // open the chute only on a real fall, once it has dropped far enough
                if (!airFromJump && vy > 0 && Y - airStartY > Pack.ParachuteAfter * Px
                    && Pack.PoseFor(Character, Pack.ParachutePose) != null)
                {
                    // Opens only on descending falls, not jumps, once they drop more than
                    // ParachuteAfter below their start and a parachute pose exists.
                    mode = Mode.Parachute;
                    Emit("parachute");
                }
            }

            double nx = X + vx * dt, ny = Y + vy * dt;
            // side walls of the monitor they're leaving
            if (desktop.MonitorForColumn(nx, ny) < 0)
            {
                // Off every monitor, X stays put and horizontal speed reverses at 45%, so 400
                // becomes -180; with vx zero the facing flips anyway.
                nx = X;
                vx = -vx * 0.45;
                Dir = vx < 0 ? -1 : 1;
                if (vx == 0) Dir = -Dir;
            }
            // downward landing test along the crossed row: nearest platform whose top is
            // at or between the old and new foot
            if (vy > 0)
            {
                // Sweeps from just above the old foot to the new one, so a fast fall cannot skip a
                // platform in one frame.
                var hit = desktop.Landing(nx, Y - 1, ny);
                if (hit != null)
                {
                    // Lands at the new X; Land sets Y.
                    X = nx; Land(hit);
                    return;
                }
            }
            X = nx; Y = ny;
            int mon = desktop.MonitorForColumn(X, Y);
            // More than 4 px below the work area bottom, the pet is clamped there and lands on any
            // platform found; with none it stays clamped and keeps falling next frame.
            if (mon >= 0 && Y > desktop.WorkAreas[mon].Bottom + 4)
            {
                Y = desktop.WorkAreas[mon].Bottom;
                var pf = desktop.Find(X, Y, 2, null);
                if (pf != null) Land(pf);
            }
            if (mon >= 0 && Y < desktop.Screens[mon].Top - 1500 * Px)
            {
                // A ceiling 1500 Px above the monitor top stops upward flight.
                Y = desktop.Screens[mon].Top - 1500 * Px;
                vy = Math.Max(vy, 0);
            }
        }

        private void UpdateStand(double dt)
        {
            var desktop = world.Desktop;
            // window surfaces carry the pet: drag it along when the window moves
            if (On != null && !On.IsFloor && desktop.Rects.TryGetValue(On.Window, out var r))
            {
                // The window moved since the last frame, so the pet shifts by the same delta;
                // floor platforms are skipped.
                if (r.Left != rideL || r.Top != rideT)
                {
                    X += r.Left - rideL; Y += r.Top - rideT;
                    rideL = r.Left; rideT = r.Top;
                }
            }
            // Re-resolves the platform under the foot; none, or a window surface whose window left
            // Rects, makes the pet fall from rest.
            var under = desktop.Find(X, Y, 3, On);
            if (under == null || (On != null && !On.IsFloor && !desktop.Rects.ContainsKey(On.Window)))
            {
                vx = 0; vy = 0;
                StartAir(false);
                Emit("fall");
                return;
            }
            // Refreshing On and snapping Y each frame follows surfaces that moved or changed
            // height.
            On = under;
            Y = under.Y;

            // a staged jump winds up first, then launches
            if (launch != null)
            {
                // While the crouch plays, the rest of UpdateStand waits and the pet stays put.
                if (world.Now < launchAt) return;
                vx = launch.Value.vx; vy = launch.Value.vy;
                launch = null;
                squashV = 6;
                StartAir(true);
                Emit("jump");
                return;
            }

            // The behaviour clock runs only while standing and not crouching.
            behT += dt;
            // music just started/stopped
            bool isMusic = world.MusicPlaying;
            bool inDance = beh != null && beh.When == "music";
            // A music state that no longer matches the behaviour ends it at once; rests are
            // excluded so post-landing rests finish.
            if (isMusic != inDance && beh != null && beh.Name != "rest")
            {
                Emit(isMusic ? "musicStart" : "musicStop");
                behT = behDur; // re-choose so music actually changes behaviour
            }

            if (beh == null || behT >= behDur)
            {
                if (sleeping) Emit("wake");
                Choose();
                // Choose may have launched an immediate jump, in which case UpdateAir takes over
                // next frame.
                if (mode != Mode.Stand) return;
            }

            switch (beh.Kind)
            {
                case "walk":
                    Walk(dt, beh.Speed);
                    break;
                case "chase":
                    // Walks toward the cursor while it is more than 24 Px away horizontally;
                    // otherwise it stands.
                    if (CursorNearby(out var cx) && Math.Abs(cx - X) > 24 * Px)
                    { Dir = cx < X ? -1 : 1; Walk(dt, beh.Speed); }
                    else walkPhase = 0;
                    break;
                case "gather":
                    Gather(dt);
                    break;
                case "visit":
                    var friend = NearestFriend();
                    // With no friend left on this platform the behaviour ends now.
                    if (friend == null) { behT = behDur; walkPhase = 0; break; }
                    Dir = friend.X < X ? -1 : 1;
                    Walk(dt, beh.Speed);
                    break;
                case "look":
                    // Flips facing at random intervals of 0.5 to 1.3 s.
                    if (world.Now >= lookNext) { Dir = -Dir; lookNext = world.Now + Rand(0.5, 1.3); }
                    walkPhase = 0; IdleHop();
                    break;
                case "idle":
                    walkPhase = 0; IdleHop();
                    break;
                case "trick":
                    // Gentle 4 degree rocking while the trick pose shows.
                    rot = Math.Sin(t * 3) * 4; walkPhase = 0;
                    break;
                case "dance":
                    Dance(dt);
                    break;
                default: walkPhase = 0; break;
            }
        }

        // occasional little hop while idle
        private void IdleHop()
        {
            // Nothing happens if hops are disabled, and a due hop waits while another key sequence
            // plays.
            if (Pack.IdleHopMax <= 0 || keys != null) return;
            // 0 means not yet scheduled.
            if (idleHopAt == 0) idleHopAt = world.Now + Rand(Pack.IdleHopMin, Pack.IdleHopMax);
            if (world.Now < idleHopAt) return;
            idleHopAt = world.Now + Rand(Pack.IdleHopMin, Pack.IdleHopMax);
            // The hop is purely visual: keys lift the sprite, Y is unchanged.
            PlayKeys(HopKeys, 0.9, Pack.Squash);
        }
        private double idleHopAt;

        // music dancing: sway, bob, turn and hop on the beat
        private void Dance(double dt)
        {
            walkPhase = 0;
            var m = world.Music;
            double bp = m.BeatPhase;
            double sway = beh.Raw["sway"].Num(8);
            double bob = beh.Raw["bob"].Num(1);
            int hopEvery = (int)beh.Raw["hopEvery"].Num(4);
            int turnEvery = (int)beh.Raw["turnEvery"].Num(2);

            int idx = m.BeatIndex;
            double want = Math.Sin(bp * Math.PI * 2) * sway;
            // The lean chases a sine over each beat at rate 8 per second rather than snapping.
            danceTilt += (want - danceTilt) * Math.Min(1, dt * 8);

            // Beat effects fire only when the beat index changes; the first index seen is only
            // recorded, so joining mid-song does not fire at once.
            if (idx == lastBeat) return;
            bool first = lastBeat == int.MinValue;
            lastBeat = idx;
            if (first) return;
            // The bounce kick grows with music level, by a factor of 0.6 + Level.
            squashV = 5 * bob * Pack.Squash * (0.6 + m.Level);
            // Example with the default settings on beat 8: divisible by 2, so it turns; by 4, so
            // it hops with 60% chance; by 8, so a note appears.
            if (turnEvery > 0 && idx % turnEvery == 0) Dir = -Dir;
            if (hopEvery > 0 && idx % hopEvery == 0 && rng.NextDouble() < 0.6)
            {
                // v = sqrt(2 g h) with h of 22 Px, so the hop rises about 22 Px.
                vy = -Math.Sqrt(2 * Pack.Gravity * Px * 22 * Px);
                vx = 0;
                StartAir(true);
                // Saves the dance so Land can resume it with the same clock and duration.
                pendingDance = (beh, behT, behDur);
            }
            if (idx % 8 == 0)
                notes.Add((t, Rand(-0.1, 0.35), new[] { "♪", "♫", "♬" }[rng.Next(3)]));
        }
        /// <summary>
        /// int.MinValue means no beat has been seen yet.
        /// </summary>
        private int lastBeat = int.MinValue;

        private void BumpInto(Pet o)
        {
            // Turns away from the pet it walked into.
            Dir = -Dir;
            if (beh != null && beh.Kind == "visit") behT = behDur; // reached the friend
            // Within the 4 s cooldown only the turn happens.
            if (bumpCool > 0) return;
            bumpCool = 4;
            PlayKeys(BoingKeys, 0.5, Pack.Squash);
            Emit("bump");
            if (rng.NextDouble() < 0.5)
            {
                // Half the time it bounces back 140 Px per second in the new direction.
                vx = Dir * 140 * Px; vy = -260 * Math.Sqrt(Px);
                StartAir(false);
            }
            // Lets the other pet react.
            o.GetBumped(this);
        }

        // being walked into by someone else: usually glance, sometimes react
        private void GetBumped(Pet by)
        {
            // Only standing pets react.
            if (!Standing) return;
            // Half of sleeping pets stay asleep; the rest wake and end their current behaviour.
            if (sleeping && rng.NextDouble() < 0.5) return; // snorer keeps sleeping
            if (sleeping) { sleeping = false; behT = behDur; Emit("wake"); }
            Dir = by.X < X ? -1 : 1;
            PlayKeys(BoingKeys, 0.5, Pack.Squash);
            // The bump sound is under this pet's own cooldown.
            if (bumpCool <= 0) { bumpCool = 4; Emit("bump"); }
        }

        private Pet NearestFriend()
        {
            Pet best = null; double bd = double.MaxValue;
            foreach (var p in world.Pets)
            {
                // Same platform only, measured horizontally.
                if (p == this || !p.Standing || On == null || !p.On.Same(On)) continue;
                double d = Math.Abs(p.X - X);
                if (d < bd) { bd = d; best = p; }
            }
            return best;
        }

        private void Walk(double dt, double speedMul)
        {
            var desktop = world.Desktop;
            double speed = Pack.WalkSpeed * Character.Speed * speedMul * Px;
            double nx = X + Dir * speed * dt;
            // The inset is at most 20 px.
            double inset = Math.Min(HalfWidth * 0.5, 20);
            // Render takes the absolute sine of walkPhase, so each pi of phase is one step; the
            // speed factor is floored at 0.6.
            walkPhase += dt * Pack.WalkStepRate * Math.PI * Math.Max(0.6, Character.Speed * speedMul);

            // platform-end handling: a touching platform continues the walk, the floor's
            // end turns the pet around, a window's edge may be stepped off
            if (nx < On.X1 + inset || nx > On.X2 - inset)
            {
                // A touching platform at the next X, such as an adjoining window top, takes over
                // the walk.
                var merge = desktop.Find(nx, Y, 2, null);
                if (merge != null && !merge.Same(On)) { On = merge; X = nx; return; }
                if (On.IsFloor) { Dir = -Dir; return; }
                // window top: coin-flip step off the shelf occasionally
                if (!edgeDecided) { edgeDecided = true; stepOff = rng.NextDouble() < 0.3; }
                // Declined: the pet turns around and clears the flag so the next edge asks again.
                if (!stepOff) { Dir = -Dir; edgeDecided = false; return; }
                // The pet walks past the inset up to 2 px beyond the end before falling.
                if (nx < On.X1 - 2 || nx > On.X2 + 2)
                {
                    // The fall keeps walking speed horizontally.
                    X = nx; vx = Dir * speed; vy = 0;
                    StartAir(false);
                    Emit("fall");
                    return;
                }
            }

            // pet/pet collisions
            foreach (var o in world.Pets)
            {
                if (o == this || !o.Standing || !o.On.Same(On)) continue;
                double ox = o.X - X;
                // Only pets ahead in the walking direction within 0.7 of the combined half widths
                // count: with half widths of 30 and 30, closer than 42 px.
                if (Math.Sign(ox) == Dir && Math.Abs(ox) < (HalfWidth + o.HalfWidth) * 0.7)
                {
                    BumpInto(o);
                    return;
                }
            }
            // The pet only moves when there was no bump.
            X = nx;
        }

        // ---- drawing ----
        private PoseDef CurrentPose()
        {
            // Priority: parachute, held, air (rising uses jump, otherwise fall), trick, sleep,
            // sit, walking, then idle; a missing pose yields null.
            if (mode == Mode.Parachute) return Pack.PoseFor(Character, Pack.ParachutePose) ?? Pack.PoseFor(Character, Pack.ArrivePose);
            if (mode == Mode.Held) return Pack.PoseFor(Character, "held");
            if (mode == Mode.Air) return Pack.PoseFor(Character, vy < 0 ? "jump" : "fall");
            if (trickPose != null) return Pack.PoseFor(Character, trickPose);
            if (sleeping) return Pack.PoseFor(Character, "sleep") ?? Pack.PoseFor(Character, "sit");
            if (beh != null && beh.Kind == "sit") return Pack.PoseFor(Character, "sit");
            if (walkPhase > 0) return Pack.PoseFor(Character, "walk");
            return Pack.PoseFor(Character, "idle");
        }

        private SpriteDef CurrentSprite(PoseDef pose, out double poseScale)
        {
            // The frame follows pet time; with no pose or no frame the character's base sprite is
            // used at pose scale 1.
            var s = pose?.FrameAt(t);
            poseScale = s != null ? pose.Scale : 1;
            return s ?? Character.Sprite;
        }

        private Bitmap Scaled(SpriteDef s, double k)
        {
            // k is formatted to three decimals, so scales that round alike share one bitmap.
            string key = s.Name + "@" + k.ToString("0.###");
            if (scaled.TryGetValue(key, out var b)) return b;
            int w = Math.Max(1, (int)Math.Round(s.Image.Width * k));
            int h = Math.Max(1, (int)Math.Round(s.Image.Height * k));
            // Premultiplied alpha, matching the canvas format.
            b = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(b))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.DrawImage(s.Image, new Rectangle(0, 0, w, h));
            }
            scaled[key] = b;
            return b;
        }

        private void EnsureCanvas()
        {
            double k = K;
            // Rebuilt only when K changes.
            if (canvas != null && Math.Abs(scaleBuilt - k) < 1e-6) return;
            // Cached bitmaps were made for the old K.
            foreach (var b in scaled.Values) b.Dispose();
            scaled.Clear();
            // size for the largest sprite, capped at three times the character's own size
            double maxW = 0, maxH = 0;
            foreach (var s in Pack.Sprites.Values)
            { maxW = Math.Max(maxW, s.Image.Width * s.Scale); maxH = Math.Max(maxH, s.Image.Height * s.Scale); }
            // Capped at three times the character's base size before applying K.
            maxW = Math.Min(maxW, Character.Sprite.Image.Width * 3) * k;
            maxH = Math.Min(maxH, Character.Sprite.Image.Height * 3) * k;
            foreach (var pose in Pack.Poses.Values.Concat(Character.Poses.Values))
                if (pose.Overlay != null)
                { // the overlay's own scaled extent, so worn hats fit
                    // ow is the overlay's drawn width and oi its scale factor; the height allows
                    // the body plus the overlay's part above its foot point.
                    double ow = Character.Sprite.Image.Width * Character.Sprite.Scale * k * pose.OverlayWidth;
                    double oi = ow / pose.Overlay.Image.Width;
                    maxW = Math.Max(maxW, ow);
                    maxH = Math.Max(maxH, Character.Sprite.Image.Height * Character.Sprite.Scale * k + pose.Overlay.Foot.Y * oi);
                }
            // Margins of 1.5 times plus 60 wide and 1.4 times plus 80 tall: a 100 by 120 sprite
            // gives a 210 by 248 canvas anchored at (105, 234).
            int cw = (int)(maxW * 1.5 + 60), ch = (int)(maxH * 1.4 + 80);
            canvas?.Dispose();
            canvas = new Bitmap(cw, ch, PixelFormat.Format32bppPArgb);
            // The anchor sits 14 px above the bottom, leaving room for the shadow below the foot.
            anchorX = cw / 2.0; anchorY = ch - 14;
            scaleBuilt = k;
        }

        private void Render()
        {
            EnsureCanvas();
            var pose = CurrentPose();
            var s = CurrentSprite(pose, out double ps);
            // The sprite's and the pose's own scales multiply K.
            double k = K * s.Scale * ps;
            var img = Scaled(s, k);
            // sprite drawn relative to its foot anchor
            float drawX = (float)(s.Foot.X * k), drawY = (float)(s.Foot.Y * k);

            // squash & stretch + per-pose sprite keys + bounce
            var (kw, kh, keyDy) = SampleKeys();
            // Squash 0.5 gives width times 1.1 and height times 0.9 before the key multipliers.
            double sw = (1 + 0.2 * squash) * kw, sh = (1 - 0.2 * squash) * kh;
            // Negative lift is up, since Y grows downward; a key lift of 0.1 raises the sprite by
            // a tenth of the scaled image height.
            double lift = -keyDy * img.Height;
            double rotDeg = rot;

            // Standing adds walk bounce, idle sway and breathing; held stretches slightly; jumps
            // stretch with upward speed, so vy -600 at Px 1 makes the body 10% taller and 6%
            // narrower, capped at 12%.
            if (mode == Mode.Stand)
            {
                if (walkPhase > 0)
                {
                    // step is 0 at foot contact and 1 mid-stride.
                    double step = Math.Abs(Math.Sin(walkPhase));
                    // walk bounce
                    lift += -step * Pack.WalkBounce * Px;
                    // A sharp squish near contact: 0.07 at contact, about 0.001 by step 0.5.
                    double squx = Math.Pow(1 - step, 6) * 0.07;
                    sw += squx; sh -= squx;
                    // Walking rocks rotation by up to half of Tilt in degrees.
                    rotDeg += Math.Cos(walkPhase) * Pack.Tilt * 0.5;
                }
                else if (!sleeping && Pack.IdleSway > 0)
                {
                    // A dance leans with danceTilt instead of the idle sway.
                    if (beh == null || beh.Kind != "dance")
                        rotDeg += Math.Sin(t * Math.PI * 2 / 3.6) * Pack.IdleSway;
                }
                // Breathing is slower and twice as deep while asleep.
                double breath = Math.Sin(t * (sleeping ? 1.3 : 2.4)) * Pack.Breathe * (sleeping ? 2 : 1);
                sh *= 1 + breath; sw *= 1 - breath * 0.5;
                // Sleeping, or sitting without a sit pose, flattens the body.
                if (sleeping || (beh?.Kind == "sit" && Pack.PoseFor(Character, "sit") == null)) { sh *= 0.9; sw *= 1.06; }
            }
            else if (mode == Mode.Held) { sh *= 1.08; sw *= 0.95; }
            else if (mode == Mode.Air && airFromJump)
            { double st = Math.Max(-0.12, Math.Min(0.12, -vy / (6000 * Math.Sqrt(Px)))); sh *= 1 + st; sw *= 1 - st * 0.6; }

            // A fast jiggle while a sound plays.
            if (world.Now < voiceUntil)
            {
                double j = Math.Abs(Math.Sin(t * 15)) * 0.06;
                sh *= 1 + j; sw *= 1 - j * 0.4;
                rotDeg += Math.Sin(t * 9) * 2;
            }

            // Notes drift toward the front: +1 when the walking direction matches the art's
            // facing.
            int facing = (Dir > 0) == Pack.FacesRight ? 1 : -1;

            using (var g = Graphics.FromImage(canvas))
            {
                // The canvas is reused and cleared each frame.
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.Bilinear;
                g.PixelOffsetMode = PixelOffsetMode.Half;

                // ground shadow, tied to its platform
                if (mode == Mode.Stand)
                {
                    // The shadow narrows as the pet lifts: a lift of -40 halves its width.
                    float shadowW = (float)(img.Width * 0.55 * (1 + lift / 80));
                    float shadowH = (float)Math.Max(3, 7 * Px);
                    using (var sb = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
                        g.FillEllipse(sb, (float)anchorX - shadowW / 2, (float)anchorY - shadowH / 2, shadowW, shadowH);
                }

                var save = g.Save();
                // The origin sits on the foot anchor, raised by lift, so rotation and scaling
                // pivot on the feet.
                g.TranslateTransform((float)anchorX, (float)(anchorY + lift));

                // the sprite narrows to a sliver at zero as it turns, so the mirror flip is
                // never visible
                double f = Math.Abs(face) < 0.12 ? 0.12 * (face < 0 ? -1 : 1) : face;
                // f never drops below 0.12 in size, so the sprite shrinks to a sliver instead of
                // vanishing; facingRight mirrors art drawn facing left, and multiplying rotation
                // by f makes the lean flip with facing.
                double facingRight = Pack.FacesRight ? 1 : -1;
                // danceTilt is applied unmirrored.
                g.RotateTransform((float)(rotDeg * f * facingRight + danceTilt));
                // Scaling sits in a nested state so the overlay is placed from the rotated,
                // unscaled frame.
                var save2 = g.Save();
                g.ScaleTransform((float)(sw * f * facingRight), (float)sh);
                // Offset by the foot so the foot lands on the origin.
                g.DrawImage(img, -drawX, -drawY, img.Width, img.Height);
                g.Restore(save2);

                // accessory overlay worn on the body under the current pose, sized to the
                // pose's overlay width, with a gentle wobble
                var bodyOverlay = pose?.Overlay;
                if (bodyOverlay != null)
                {
                    // The overlay width is a fraction of the body image width.
                    double pw = img.Width * pose.OverlayWidth;
                    double pk = pw / bodyOverlay.Image.Width;
                    var pimg = Scaled(bodyOverlay, pk);
                    // The attach point is the body's horizontal centre, 8% down from the image
                    // top, mapped through the body's scale and mirror.
                    double ox = (img.Width / 2.0 - drawX) * sw * f * facingRight;
                    double oy = (img.Height * 0.08 - drawY) * sh;
                    g.TranslateTransform((float)ox, (float)oy);
                    // A wobble of 3 degrees either way.
                    g.RotateTransform((float)(Math.Sin(t * 2.1 + 0.6) * 3));
                    g.DrawImage(pimg, (float)(-bodyOverlay.Foot.X * pk), (float)(-bodyOverlay.Foot.Y * pk), pimg.Width, pimg.Height);
                }
                // Undoes every transform before the notes are drawn.
                g.Restore(save);

                // music notes
                notes.RemoveAll(n => t - n.birth > 1.4);
                foreach (var n in notes)
                {
                    // age runs from 0 to 1 over 1.4 s.
                    double age = (t - n.birth) / 1.4;
                    float noteX = (float)(anchorX + facing * (n.x * img.Width + 10 * Math.Sin(age * 6)));
                    float noteY = (float)(anchorY + lift - img.Height * sh - 4 - age * 40);
                    // Fades in over the first sixth and out over the last quarter: age 0.9 gives
                    // alpha 102.
                    int a = (int)(255 * Math.Min(1, 4 * (1 - age)) * Math.Min(1, age * 6));
                    using (var path = new GraphicsPath())
                    {
                        // The glyph grows from 0.8 to 1.2 of the font size and scales with
                        // sqrt(Px), never below 0.7.
                        path.AddString(n.g, NoteFont.FontFamily, (int)NoteFont.Style,
                            (float)(NoteFont.Size * (0.8 + age * 0.4) * Math.Max(0.7, Math.Sqrt(Px))),
                            new PointF(noteX, noteY), StringFormat.GenericDefault);
                        using (var pen = new Pen(Color.FromArgb(a, 255, 255, 255), 3f) { LineJoin = LineJoin.Round })
                        using (var fill = new SolidBrush(Color.FromArgb(a, 60, 40, 90)))
                        {
                            // The white outline is drawn first, then the fill on top.
                            g.DrawPath(pen, path);
                            g.FillPath(fill, path);
                        }
                    }
                }
            }

            // Places the window so the canvas anchor lands on the foot.
            win.Present(canvas, (int)Math.Round(X - anchorX), (int)Math.Round(Y - anchorY), 255);
        }

        public void KeepOnTop()
        {
            // Only visible windows are raised.
            if (win.Visible) win.KeepOnTop();
        }

        // animation keys: time, width, height, lift
        private static readonly double[][] BoingKeys = {
            new[] { 0.0, 1.00, 1.00, 0 }, new[] { 0.3, 1.12, 0.86, 0 },
            new[] { 0.6, 0.92, 1.10, 0.08 }, new[] { 1.0, 1.00, 1.00, 0 } };
        /// <summary>
        /// A squat, a rise with 10% lift, and a small settle.
        /// </summary>
        private static readonly double[][] HopKeys = {
            new[] { 0.0, 1.00, 1.00, 0 }, new[] { 0.2, 1.06, 0.92, 0 },
            new[] { 0.47, 0.96, 1.05, 0.10 }, new[] { 0.73, 1.04, 0.95, 0 }, new[] { 1.0, 1.00, 1.00, 0 } };
        /// <summary>
        /// Widens 8% and lowers 10%, reaching full crouch just as the launch fires.
        /// </summary>
        private static readonly double[][] CrouchKeys = {
            new[] { 0.0, 1.00, 1.00, 0 }, new[] { 1.0, 1.08, 0.90, 0 } };
        /// <summary>
        /// A landing squash followed by a rebound, with no lift.
        /// </summary>
        private static readonly double[][] LandKeys = {
            new[] { 0.0, 1.00, 1.00, 0 }, new[] { 0.25, 1.12, 0.86, 0 },
            new[] { 0.6, 0.95, 1.06, 0 }, new[] { 1.0, 1.00, 1.00, 0 } };
        private double danceTilt; // eases the body into each beat's lean

        /// <summary>
        /// Used by Choose when music plays and no pack behaviour is marked for music; it lasts 6 to
        /// 12 seconds.
        /// </summary>
        private static readonly BehaviorDef DefaultDance =
            new BehaviorDef { Name = "dance", Kind = "dance", When = "music", DurMin = 6, DurMax = 12, Raw = Json.Null };
        /// <summary>
        /// A pixel-sized font shared by all pets.
        /// </summary>
        private static readonly Font NoteFont =
            new Font("Segoe UI Symbol", 15, FontStyle.Bold, GraphicsUnit.Pixel);
    }
}
