/*
 * The program's main form, which never shows. It loads the settings and the packs (the packs
 * folder beside the exe, then the paths it is given), spawns or restores the pets, ticks them on a
 * timer with the desktop rescanned every quarter second, plays their sounds through one mixer,
 * listens for music, and holds the tray icon and the menu that changes and saves the settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MakerFriends
{
    internal sealed class World : Form
    {
        public readonly Settings Settings = Settings.Load();
        public readonly Desktop Desktop = new Desktop();
        public readonly List<Pack> Packs = new List<Pack>();
        public readonly List<Pet> Pets = new List<Pet>();
        public readonly MusicListener Music = new MusicListener();
        public readonly double DpiScale = 1;
        /// <summary>
        /// The errors of packs that failed and the warnings of packs that loaded, one line each.
        /// </summary>
        public readonly List<string> Problems = new List<string>();

        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly AudioMixer mixer = new AudioMixer();
        readonly Random rng = new Random();
        readonly Timer timer = new Timer { Interval = 16 };
        readonly NotifyIcon tray = new NotifyIcon();
        double lastTick, nextScan;

        public double Now => clock.Elapsed.TotalSeconds;
        public bool MusicPlaying => Music.Playing;

        public World(string[] packPaths)
        {
            Text = "Maker Friends";
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(-32000, -32000, 1, 1);
            using (var g = Graphics.FromHwnd(IntPtr.Zero)) DpiScale = g.DpiX / 96.0;
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "packs");
            var paths = Directory.Exists(dir)
                ? Directory.GetDirectories(dir).Concat(Directory.GetFiles(dir, "*.zip")).OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                : Enumerable.Empty<string>();
            foreach (var path in paths.Concat(packPaths))
            {
                try
                {
                    var pack = Pack.Load(new PackSource(path));
                    Packs.Add(pack);
                    Problems.AddRange(pack.Warnings.Select(w => pack.Origin + ": " + w));
                }
                catch (Exception e) { Problems.Add(Path.GetFileName(path.TrimEnd('/', '\\')) + ": " + e.Message); }
            }
            Desktop.Scan();
            mixer.Volume = (float)Settings.Volume;

            tray.Icon = SystemIcons.Application;
            tray.Text = "Maker Friends";
            tray.MouseUp += (s, e) => ShowMenu(null, Cursor.Position);
            tray.Visible = true;
            if (Problems.Count > 0)
                tray.ShowBalloonTip(15000, "Maker Friends", string.Join("\n", Problems), ToolTipIcon.Warning);

            Spawn();
            if (Settings.Listen) Music.Start();
            timer.Tick += (s, e) => Tick();
            timer.Start();
        }

        // The form is only the owner of the message loop, the timer and the tray icon: it shows once,
        // a pixel off the screen, and hides, since a form that never shows gets no timer ticks.
        protected override void OnShown(EventArgs e) { base.OnShown(e); Hide(); }

        // The pets kept in the settings when any of them can still be found, else each pack's
        // SpawnCount, drawn by character weight.
        void Spawn()
        {
            foreach (var (packId, charId) in Settings.Pets ?? new List<(string, string)>())
            {
                var pack = Packs.FirstOrDefault(p => p.Id == packId);
                var ch = pack?.Characters.FirstOrDefault(c => c.Id == charId);
                if (ch != null) Add(pack, ch);
            }
            if (Pets.Count > 0) return;
            foreach (var pack in Packs.Where(p => p.Characters.Count > 0))
                for (int i = 0; i < pack.SpawnCount; i++)
                {
                    double r = rng.NextDouble() * pack.Characters.Sum(c => c.Weight);
                    var ch = pack.Characters.Last();
                    foreach (var c in pack.Characters) { r -= c.Weight; if (r <= 0) { ch = c; break; } }
                    Add(pack, ch);
                }
        }

        // A new pet arrives a little after the one before it.
        Pet Add(Pack pack, CharacterDef ch)
        {
            var pet = new Pet(this, pack, ch, rng.Next());
            pet.ArriveLater(0.3 + 0.8 * Pets.Count(p => p.Waiting));
            Pets.Add(pet);
            return pet;
        }

        void Tick()
        {
            double now = Now, dt = Math.Min(0.1, now - lastTick);
            lastTick = now;
            if (now >= nextScan)
            {
                nextScan = now + 0.25;
                Desktop.Scan();
                foreach (var p in Pets) p.KeepOnTop();
            }
            foreach (var p in Pets) p.Update(dt);
        }

        /// <summary>
        /// Plays a pack sound for a pet and returns its length in seconds, or 0 when nothing
        /// played: sound off, an unknown name, or an alias chain that ends nowhere.
        /// </summary>
        public double Play(Pet pet, string name)
        {
            if (!Settings.Sound) return 0;
            SoundDef sd = null;
            // An alias names other sounds, one of which is drawn; the depth bounds a loop of aliases.
            for (int depth = 0; depth < 8 && name != null && pet.Pack.Sounds.TryGetValue(name, out sd) && sd.Alias != null; depth++)
                name = sd.Alias.Count > 0 ? sd.Alias[rng.Next(sd.Alias.Count)] : null;
            if (sd == null || sd.Alias != null) return 0;
            var samples = sd.Samples ?? (sd.Voice != null ? VoiceSynth.Render(sd.Voice, pet.Character.PitchMul, pet.Character.MouthMul, rng) : null);
            if (samples == null || samples.Length == 0) return 0;
            mixer.Volume = (float)Settings.Volume;
            mixer.Play(samples);
            return samples.Length / (double)VoiceSynth.SampleRate;
        }

        // ---- menu ----

        public void ShowMenu(Pet pet, Point at)
        {
            var menu = new ContextMenuStrip();
            var scale = new ToolStripMenuItem("Scale");
            foreach (var v in new[] { 0.5, 0.75, 1.0, 1.5, 2.0 })
                scale.DropDownItems.Add(Item((v * 100) + "%", Settings.Scale == v, () => Settings.Scale = v));
            var volume = new ToolStripMenuItem("Volume");
            foreach (var v in new[] { 0.2, 0.4, 0.6, 0.8, 1.0 })
                volume.DropDownItems.Add(Item((v * 100) + "%", Settings.Volume == v, () => Settings.Volume = v));
            var chatty = new ToolStripMenuItem("Chatty");
            foreach (var c in new[] { "quiet", "normal", "chatty" })
                chatty.DropDownItems.Add(Item(c, Settings.Chatty == c, () => Settings.Chatty = c));
            var add = new ToolStripMenuItem("Add a pet");
            foreach (var pack in Packs)
            {
                var sub = new ToolStripMenuItem(pack.Name);
                foreach (var c in pack.Characters)
                    sub.DropDownItems.Add(Item(c.Name, false, () => { Add(pack, c); SavePets(); }));
                add.DropDownItems.Add(sub);
            }
            menu.Items.Add(scale);
            menu.Items.Add(Item("Sound", Settings.Sound, () => Settings.Sound = !Settings.Sound));
            menu.Items.Add(volume);
            menu.Items.Add(chatty);
            menu.Items.Add(Item("Listen to music", Settings.Listen, () => Settings.Listen = !Settings.Listen));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(add);
            if (pet != null) menu.Items.Add(Item("Remove " + pet.Character.Name, false, () => { Remove(pet); SavePets(); }));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Item("Exit", false, Exit));
            menu.Show(at);
        }

        // A menu entry whose click changes something, applies it and saves the settings.
        ToolStripMenuItem Item(string text, bool check, Action act)
        {
            var item = new ToolStripMenuItem(text) { Checked = check };
            item.Click += (s, e) => { act(); Apply(); };
            return item;
        }

        void Apply()
        {
            mixer.Volume = (float)Settings.Volume;
            if (Settings.Listen) Music.Start(); else Music.Stop();
            Settings.Save();
        }

        void Remove(Pet pet)
        {
            Pets.Remove(pet);
            pet.Dispose();
        }

        void SavePets()
        {
            Settings.Pets = Pets.Select(p => (p.Pack.Id, p.Character.Id)).ToList();
            Settings.Save();
        }

        void Exit()
        {
            timer.Stop();
            SavePets();
            Music.Stop();
            mixer.Dispose();
            tray.Visible = false;
            foreach (var p in Pets) p.Dispose();
            Application.Exit();
        }
    }
}
