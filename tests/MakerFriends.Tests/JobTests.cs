/*
 * One test a job of shared/JOBS.md, through the program's own classes as Program joins them, under
 * Xvfb with the stubs/ stand-ins.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace MakerFriends.Tests
{
    /// <summary>
    /// Each test runs the real World through Running, reads its state with Get and polls it with
    /// Until, and drives the pointer and windows through Running.Xdo.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Other tests zip this folder and read its sheet.png for Bo's colour.
        /// </summary>
        internal static string BasicPack => Path.Combine(Running.Base, "packs", "basic");

        // One Bo, restored from the settings, with the given sound setting.
        static Running OnePet(bool sound = false, double volume = 0.8)
        {
            // Saving the settings before the start makes World restore exactly one Bo instead of
            // drawing pets by SpawnCount, and Listen false leaves the music listener stopped.
            new Settings { Sound = sound, Volume = volume, Chatty = "quiet", Listen = false, Pets = new List<(string, string)> { ("basic", "bo") } }.Save();
            return new Running(true);
        }

        internal static Pet Standing(Running r)
        {
            // The timeout allows for the arrival delay that World.Add gives each pet before it
            // lands.
            Assert.True(r.Until(25, w => w.Pets.Count == 1 && w.Pets[0].Standing), "the pet never stood");
            return r.Get(w => w.Pets[0]);
        }

        [Fact]
        public void A_second_start_shows_the_message_and_ends()
        {
            // Both processes share one config folder, so the second finds the first already
            // running.
            string config = Running.Temp();
            var first = Running.Start(config);
            try
            {
                Thread.Sleep(4000);
                Assert.False(first.HasExited);
                var second = Running.Start(config);
                // The anchored title and --onlyvisible leave out World's own form, which has the
                // same text but hides once shown.
                string box = Running.Xdo("search --sync --onlyvisible --name \"^Maker Friends$\"").Trim();
                Assert.NotEqual("", box);
                // Return dismisses the message box, after which the second process must end while
                // the first keeps running.
                Running.Xdo("windowfocus --sync " + box.Split('\n')[0] + " key Return");
                Assert.True(second.WaitForExit(10000), "the second start did not end");
                Assert.False(first.HasExited);
            }
            finally { first.Kill(); first.WaitForExit(); }
        }

        [Fact]
        public void The_tray_icon_opens_the_menu()
        {
            // A tray for the icon at the screen's top right corner, 24 px high.
            var tray = Process.Start(new ProcessStartInfo("trayer", "--edge top --align right --widthtype pixel --width 100 --heighttype pixel --height 24") { UseShellExecute = false });
            try
            {
                Thread.Sleep(1000);
                using (var r = OnePet(sound: true))
                {
                    Thread.Sleep(2000);
                    // y 12 is the middle of the 24 px tray; any button opens the menu, since the
                    // tray handler ignores which one was released.
                    Running.Xdo("mousemove 1267 12 click 1");
                    Thread.Sleep(1000);
                    // The menu opens below the icon; Sound is its second entry.
                    Running.Xdo("mousemove 1167 46 click 1");
                    // Sound began true, so the click flips it off through the menu item, which
                    // also saves the settings.
                    Assert.True(r.Until(2, w => !w.Settings.Sound), "Sound was not switched off from the tray");
                }
            }
            finally { tray.Kill(); }
        }

        [Fact]
        public void Packs_load_from_the_folder_and_the_paths_and_broken_ones_say_why()
        {
            string tmp = Running.Temp();
            string zip = Path.Combine(tmp, "zipped.zip");
            // Zipping the folder puts pet.json at the archive root, so PackSource uses an empty
            // prefix.
            ZipFile.CreateFromDirectory(BasicPack, zip);
            string broken = Directory.CreateDirectory(Path.Combine(tmp, "broken")).FullName;
            // A pet.json that has only an id fails to load, and World reports it under the folder
            // name.
            File.WriteAllText(Path.Combine(broken, "pet.json"), "{ \"id\": \"broken\" }");
            using (var r = new Running(zip, broken))
            {
                Assert.Equal(2, r.Get(w => w.Packs.Count));
                Assert.Equal(new[] { "broken: pet.json needs \"format\": \"desktop-pet\"" }, r.Get(w => w.Problems.ToArray()));
                // A broken pack adds one problem line but no pets, so only the packs that loaded
                // spawn them.
                Assert.Equal(6, r.Get(w => w.Pets.Count));
            }
        }

        [Fact]
        public void Pets_arrive_stand_and_walk_on_the_floor()
        {
            using (var r = new Running())
            {
                Assert.Equal(3, r.Get(w => w.Pets.Count));
                Assert.True(r.Until(25, w => w.Pets.All(p => p.Standing)), "not every pet landed");
                double floor = r.Get(w => w.Desktop.Platforms.First(p => p.IsFloor).Y);
                Assert.True(r.Get(w => w.Pets.All(p => Math.Abs(p.Y - floor) < 2)));
                var xs = r.Get(w => w.Pets.Select(p => p.X).ToArray());
                // The indexed Where compares each pet with its own starting x, so any single pet
                // moving more than 20 px passes.
                Assert.True(r.Until(20, w => w.Pets.Where((p, i) => Math.Abs(p.X - xs[i]) > 20).Any()), "no pet walked");
            }
        }

        [Fact]
        public void A_pet_is_poked_dragged_and_thrown_with_the_mouse()
        {
            using (var r = OnePet())
            {
                var pet = r.StandAt(400);
                var (x, y) = r.Over(pet);
                Running.Xdo($"mousemove {x} {y} click 1");
                // Field reads a private member of the pet by name; keys being set shows the poke
                // animation started.
                Assert.True(r.Until(1, w => Running.Field(pet, "keys") != null), "the poke did not play");
                Thread.Sleep(800);
                (x, y) = r.Over(pet);
                Running.Xdo($"mousemove {x} {y} mousedown 1");
                // Ten 20 px steps lift the pet 200 px while the button stays down, which must put
                // it in the Held mode.
                for (int i = 1; i <= 10; i++) { Running.Xdo($"mousemove {x} {y - 20 * i}"); Thread.Sleep(30); }
                Assert.Equal("Held", r.Get(w => Running.Field(pet, "mode").ToString()));
                // Five 60 px steps 15 ms apart are a nominal 4000 px/s to the right, so the
                // release must throw with vx well over 100.
                for (int i = 1; i <= 5; i++) { Running.Xdo($"mousemove {x + 60 * i} {y - 200}"); Thread.Sleep(15); }
                Running.Xdo("mouseup 1");
                Assert.True(r.Until(1, w => Running.Field(pet, "mode").ToString() == "Air"));
                Assert.True((double)r.Get(w => Running.Field(pet, "vx")) > 100, "the pet was not thrown to the right");
                Assert.True(r.Until(10, w => pet.Standing), "the thrown pet did not land");
            }
        }

        [Fact]
        public void Sounds_play_to_the_audio_out_at_the_volume_and_not_when_off()
        {
            string wav = Path.Combine(Running.Temp(), "out.wav");
            // The environment variable sends the mixed audio to a WAV file that the test reads
            // back while the program writes it.
            Environment.SetEnvironmentVariable("MAKERFRIENDS_WAVE_OUT", wav);
            try
            {
                using (var r = OnePet(sound: true, volume: 1.0))
                {
                    var pet = Standing(r);
                    Thread.Sleep(1500);
                    double Peak(double volume, string name)
                    {
                        // The file length before playing marks where this sound's samples start.
                        long from = new FileInfo(wav).Length;
                        // Play copies Settings.Volume onto the mixer before each sound, so setting
                        // it just before the call is enough.
                        Assert.True(r.Get(w => { w.Settings.Volume = volume; return w.Play(pet, name); }) > 0);
                        Thread.Sleep(1200);
                        byte[] b = ReadShared(wav);
                        int peak = 0;
                        // Rounding an odd start up keeps reads on 16-bit sample boundaries: from
                        // 1001 reading starts at 1002.
                        for (long i = from + (from % 2); i + 1 < b.Length; i += 2) peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(b, (int)i)));
                        return peak / 32000.0;
                    }
                    double loud = Peak(1.0, "beep"), soft = Peak(0.2, "beep");
                    Assert.True(loud > 0.1, "the beep was not heard");
                    // A fifth of the volume should give a fifth of the peak, 0.2, with room either
                    // side.
                    Assert.InRange(soft / loud, 0.15, 0.25);
                    Assert.True(Peak(1.0, "voice") > 0.05, "the voice was not heard");
                    // Play returns 0 at once when Sound is off.
                    Assert.True(r.Get(w => { w.Settings.Sound = false; return w.Play(pet, "beep"); }) <= 0);
                }
            }
            finally { Environment.SetEnvironmentVariable("MAKERFRIENDS_WAVE_OUT", null); }
        }

        static byte[] ReadShared(string path)
        {
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var m = new MemoryStream()) { f.CopyTo(m); return m.ToArray(); }
        }

        /// <summary>A mono 16-bit WAV of clicks at the given beats a minute.</summary>
        internal static string ClickTrack(double bpm, double seconds)
        {
            const int rate = 22050;
            int n = (int)(rate * seconds);
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // The RIFF size is the 36 header bytes after it plus the data; the fmt chunk is 16
            // bytes of PCM, one channel, 16 bits, two bytes a frame.
            w.Write("RIFF".ToCharArray()); w.Write(36 + n * 2); w.Write("WAVEfmt ".ToCharArray());
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(n * 2);
            // At 120 bpm a beat is 22050 × 60 / 120 = 11025 samples, half a second.
            int beat = (int)(rate * 60 / bpm);
            for (int i = 0; i < n; i++)
            {
                int k = i % beat;
                // Each click is a decaying sine 2000 samples long, about 91 ms, and the rest of
                // the beat is silent.
                double s = k < 2000 ? Math.Sin(k * 0.3) * Math.Exp(-k / 400.0) * 0.8 : 0;
                // A small ramp from -60 to +60 runs under every sample.
                w.Write((short)(s * 32767 + (i % 7 - 3) * 20));
            }
            string path = Path.Combine(Running.Temp(), "beat.wav");
            File.WriteAllBytes(path, ms.ToArray());
            return path;
        }

        [Fact]
        public void Pets_dance_to_the_beat_that_they_hear()
        {
            Environment.SetEnvironmentVariable("MAKERFRIENDS_WAVE_IN", ClickTrack(120, 60));
            try
            {
                using (var r = new Running())
                {
                    // The listener estimates only after 96 blocks, about 2.2 s, then needs 1.5 s
                    // of agreeing periods before Playing turns on.
                    Assert.True(r.Until(15, w => w.MusicPlaying), "the music was not heard");
                    int first = r.Get(w => w.Music.BeatIndex);
                    Thread.Sleep(4000);
                    // Four seconds at 120 bpm is 8 beats; one either side allows for when each
                    // read lands.
                    Assert.InRange(r.Get(w => w.Music.BeatIndex) - first, 7, 9);
                    Assert.True(r.Until(30, w => w.Pets.Any(p => ((BehaviorDef)Running.Field(p, "beh"))?.Kind == "dance")), "no pet danced");
                    // Apply calls Music.Stop, which clears Playing at once.
                    r.Do(w => { w.Settings.Listen = false; Running.Call(w, "Apply"); });
                    Assert.False(r.Get(w => w.MusicPlaying));
                }
            }
            finally { Environment.SetEnvironmentVariable("MAKERFRIENDS_WAVE_IN", null); }
        }

        [Fact]
        public void A_window_top_becomes_a_ledge_and_follows_the_window()
        {
            var box = Process.Start(new ProcessStartInfo("xmessage", "-geometry 300x120+400+300 ledge") { UseShellExecute = false });
            try
            {
                using (var r = new Running())
                {
                    // A ledge counts when it lies within 30 px of the window's top and spans at
                    // least 250 of its 300 px.
                    bool Ledge(World w, int y) => w.Desktop.Platforms.Any(p => !p.IsFloor && Math.Abs(p.Y - y) <= 30 && p.X2 - p.X1 >= 250);
                    Assert.True(r.Until(5, w => Ledge(w, 300)), "the window top is no ledge");
                    string id = Running.Xdo("search --sync --onlyvisible --classname xmessage").Trim().Split('\n')[0];
                    Running.Xdo("windowmove " + id + " 400 500");
                    // The desktop is rescanned every quarter second, so the ledge must move down
                    // within the timeout.
                    Assert.True(r.Until(5, w => Ledge(w, 500) && !Ledge(w, 300)), "the ledge did not follow the window");
                }
            }
            finally { box.Kill(); }
        }

        [Fact]
        public void Settings_changed_from_the_pet_menu_are_saved_and_restored()
        {
            using (var r = OnePet(sound: true))
            {
                var pet = r.StandAt(400);
                var (x, y) = r.Over(pet);
                Running.Xdo($"mousemove {x} {y} click 3");
                Thread.Sleep(1000);
                // By the screen floor the menu opens upwards, its bottom at the cursor; Sound is its second entry.
                Running.Xdo($"mousemove {x + 60} {y - 160} click 1");
                Assert.True(r.Until(2, w => !w.Settings.Sound), "Sound was not switched off");
            }
            // Spaces are removed so the check does not depend on how the JSON is laid out.
            Assert.Contains("\"sound\":false", File.ReadAllText(Running.SettingsFile).Replace(" ", ""));
            using (var r = new Running(true))
            {
                Assert.False(r.Get(w => w.Settings.Sound));
                // The restarted World restores the pets saved in the settings, here the one Bo.
                Assert.Equal(new[] { "bo" }, r.Get(w => w.Pets.Select(p => p.Character.Id).ToArray()));
            }
        }

        // The pixels on the screen that have Bo's colour.
        static int BoPixels()
        {
            Color bo;
            using (var sheet = new Bitmap(Path.Combine(BasicPack, "sheet.png"))) bo = sheet.GetPixel(32, 32);
            string png = Path.Combine(Running.Temp(), "screen.png");
            // ImageMagick's import writes a screenshot of the whole root window.
            Running.Run("import", "-window root " + png);
            int n = 0;
            // Sampling every second pixel each way counts about a quarter of the matching pixels.
            using (var shot = new Bitmap(png))
                for (int y = 0; y < shot.Height; y += 2)
                    for (int x = 0; x < shot.Width; x += 2)
                    {
                        var c = shot.GetPixel(x, y);
                        // A colour counts as Bo's when its channel differences sum to less than
                        // 12.
                        if (Math.Abs(c.R - bo.R) + Math.Abs(c.G - bo.G) + Math.Abs(c.B - bo.B) < 12) n++;
                    }
            return n;
        }

        [Fact]
        public void Each_pet_is_drawn_in_its_window_at_the_scale()
        {
            using (var r = OnePet())
            {
                var pet = Standing(r);
                Thread.Sleep(500);
                int small = BoPixels();
                Assert.True(small > 200, "Bo is not on the screen");
                r.Do(w => w.Settings.Scale = 2);
                Thread.Sleep(500);
                // Doubling the scale doubles width and height, so about four times the pixels,
                // with room for edges.
                Assert.InRange(BoPixels() / (double)small, 3.2, 4.8);
                // Away from the pet its window lets the click through to the window below.
                var box = Process.Start(new ProcessStartInfo("xmessage", "-geometry 300x120+400+300 below") { UseShellExecute = false });
                Thread.Sleep(1500);
                // This point lies inside the xmessage window, away from the standing pet, and
                // xmessage exits when its button is clicked.
                Running.Xdo("mousemove 423 407 click 1");
                bool reached = box.WaitForExit(3000);
                if (!reached) box.Kill();
                Assert.True(reached, "the click did not reach the window below the pets");
            }
        }
    }
}
