/*
 * The rules under the jobs that need no running World: pack loading, WAV decoding, hearing a
 * beat, the desktop's ledges and the settings file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace MakerFriends.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// This is the test pack with the given members, loaded through PackSource as a folder.
        /// </summary>
        static Pack Load(string json) => Pack.Load(new PackSource(PetTests.TestPack(json)));

        [Fact]
        public void A_pack_with_faults_loads_what_it_can_and_warns_of_each()
        {
            // There are four faults: a frame naming no sprite, a character whose sprite x does not
            // exist, a sound file that is absent, and a sound pointing at a PNG.
            var p = Load("\"poses\": { \"walk\": { \"frames\": [\"bo\", \"gone\"] } }, \"characters\": [ { \"id\": \"bo\" }, { \"id\": \"nobody\", \"sprite\": \"x\" } ], "
                + "\"sounds\": { \"lost\": { \"file\": \"lost.wav\" }, \"picture\": { \"file\": \"sheet.png\" } }");
            Assert.Equal(new[] { "bo" }, p.Characters.Select(c => c.Id));
            // The pose is looked up as WALK; the frame "gone" is dropped, leaving bo.
            Assert.Single(p.Poses["WALK"].Frames);
            Assert.Equal(4, p.Warnings.Count);
            Assert.Contains("Pose uses a missing sprite: gone", p.Warnings);
            Assert.Contains("Character nobody has no sprite", p.Warnings);
            // Only the prefix is fixed here, since the rest of this warning comes from the failed
            // file read.
            Assert.Contains(p.Warnings, w => w.StartsWith("Sound lost: "));
            Assert.Contains("Sound picture: Only .wav files are supported", p.Warnings);
        }

        [Fact]
        public void A_pack_without_cast_or_behaviors_gets_one_character_a_sprite_and_the_built_in_moves()
        {
            var p = Load("\"poses\": { \"walk\": { \"frames\": [\"pip\"] } }");
            // With no characters listed, bo is chosen, the sprite that no pose uses as a frame.
            Assert.Equal(new[] { "bo" }, p.Characters.Select(c => c.Id));
            // These are the built-in behaviours with their weights, walk 5, idle 3, jump 2, used
            // because the pack lists none.
            Assert.Equal(new[] { "walk:5", "idle:3", "jump:2" }, p.Behaviors.Select(b => b.Kind + ":" + b.Weight));
            Assert.Empty(p.Warnings);
            // Its only sprite (this "sprites" replaces the test pack's), also a frame of a pose, is still the one character.
            p = Load("\"sprites\": { \"bo\": { \"w\": 64, \"h\": 64 } }, \"poses\": { \"walk\": \"bo\" }");
            Assert.Equal(new[] { "bo" }, p.Characters.Select(c => c.Id));
        }

        [Fact]
        public void Broken_packs_fail_with_their_reason()
        {
            // This gives the message of whatever exception Pack.Load throws for that path.
            string Fail(string json) => Assert.ThrowsAny<Exception>(() => Pack.Load(new PackSource(json))).Message;
            string noSprites = PetTests.TestPack("\"x\": 1");
            // pet.json is overwritten with only the format, so no sprites are declared.
            File.WriteAllText(Path.Combine(noSprites, "pet.json"), "{ \"format\": \"desktop-pet\" }");
            Assert.Equal("The pack has no sprites", Fail(noSprites));
            string newer = PetTests.TestPack("\"version\": 2");
            Assert.StartsWith("This pack needs a newer Maker Friends", Fail(newer));
            string empty = Running.Temp();
            // The empty folder has no pet.json, and the failure must be an IOException or a
            // subclass such as FileNotFoundException.
            Assert.IsAssignableFrom<IOException>(Assert.ThrowsAny<Exception>(() => Pack.Load(new PackSource(empty))));
        }

        [Fact]
        public void A_zip_with_the_pack_in_a_folder_loads_as_the_folder_does()
        {
            string zip = Path.Combine(Running.Temp(), "basic.zip");
            // Passing true puts every entry inside a folder named after the basic pack, which the
            // loader has to look into.
            ZipFile.CreateFromDirectory(JobTests.BasicPack, zip, CompressionLevel.Fastest, true);
            var p = Pack.Load(new PackSource(zip));
            Assert.Empty(p.Warnings);
            Assert.Equal(new[] { "bo", "pip" }, p.Characters.Select(c => c.Id));
            Assert.NotNull(p.Sounds["beep"].Samples);
        }

        [Fact]
        public void Wav_mixes_channels_and_resamples_to_the_mixers_rate()
        {
            // 8-bit stereo at 22050 Hz: left full up, right silent.
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // The RIFF size is 236: 4 for WAVE, 24 for the fmt chunk and 208 for the data chunk.
            // fmt gives PCM, 2 channels, 22050 Hz, 44100 bytes a second, 2-byte frames and 8 bits.
            w.Write("RIFF".ToCharArray()); w.Write(36 + 200); w.Write("WAVEfmt ".ToCharArray());
            w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(22050); w.Write(44100); w.Write((short)2); w.Write((short)8);
            w.Write("data".ToCharArray()); w.Write(200);
            // 8-bit samples are unsigned with 128 as silence, so the left channel is at full scale
            // and the right is silent.
            for (int i = 0; i < 100; i++) { w.Write((byte)255); w.Write((byte)128); }
            float[] s = Wav.Decode(ms.ToArray());
            // 100 frames come out as 200 samples, so the mixer runs at twice 22050 Hz.
            Assert.Equal(200, s.Length);
            // Left gives about 127/128 and right gives 0; their average is about 0.496, inside the
            // range.
            Assert.All(s, v => Assert.InRange(v, 0.49, 0.5));
            // 64 zero bytes have no RIFF header.
            Assert.Throws<InvalidDataException>(() => Wav.Decode(new byte[64]));
        }

        // Blocks of a 16-bit mono WAV at the listener's rate, given to Hear; samples makes noise when set.
        static void Hear(MusicListener m, string wav, double seconds, Func<int, short> samples = null)
        {
            // b stays null when samples is given; the ternary below reads b only when samples is
            // null.
            byte[] b = wav != null ? File.ReadAllBytes(wav) : null;
            var pcm = new short[512];
            // Only whole blocks are heard: 8 seconds is 176400 samples, so 344 blocks, and the
            // part block is dropped.
            for (int k = 0; k < (int)(seconds * 22050 / 512); k++)
            {
                for (int i = 0; i < 512; i++)
                {
                    int n = k * 512 + i;
                    // Sample n sits at byte 44 + 2n past a 44-byte header; past the file's end it
                    // is 0, which is silence. The pcm buffer is refilled for each block.
                    pcm[i] = samples != null ? samples(n) : 44 + 2 * n + 1 < b.Length ? BitConverter.ToInt16(b, 44 + 2 * n) : (short)0;
                }
                m.Hear(pcm, 512);
            }
        }

        static MusicListener Listener()
        {
            var m = new MusicListener();
            m.Start(); m.Stop();   // as World starts it, with no input heard
            return m;
        }

        [Fact]
        public void Only_a_steady_beat_is_music_and_quiet_ends_it()
        {
            var m = Listener();
            string track = JobTests.ClickTrack(100, 20);
            // Eight seconds of clicks is enough for the beat to be taken as music.
            Hear(m, track, 8);
            Assert.True(m.Playing);
            Hear(m, null, 6, n => 0);
            Assert.False(m.Playing);
            m = Listener();
            Hear(m, track, 8);
            // The second Hear starts the file again from sample 0, so the beat's phase can jump
            // between the two calls.
            int first = m.BeatIndex;
            Hear(m, track, 6);
            // Six seconds at 100 a minute is 10 beats; the range allows one either way.
            Assert.InRange(m.BeatIndex - first, 9, 11);   // 100 a minute
            // The seed makes the noise the same on every run.
            var rng = new Random(1);
            m = Listener();
            Hear(m, null, 10, n => (short)rng.Next(-8000, 8000));
            Assert.False(m.Playing, "noise was taken for music");
            m = Listener();
            // A loud 0.3 second burst followed by 8 seconds of silence must not count as music.
            Hear(m, null, 0.3, n => (short)rng.Next(-20000, 20000));
            Hear(m, null, 8, n => 0);
            Assert.False(m.Playing, "one burst was taken for music");
        }

        [Fact]
        public void A_window_top_is_a_ledge_where_no_higher_window_hides_it()
        {
            // low spans x 200 to 600 with its top at y 400; the pause lets it map before high so
            // that high ends up stacked above it.
            var low = Process.Start(new ProcessStartInfo("xmessage", "-geometry 400x150+200+400 low") { UseShellExecute = false });
            System.Threading.Thread.Sleep(500);
            // high spans x 300 to 450 and y 250 to 450, so it covers low's top from 300 to 450 and
            // splits it into two ledges.
            var high = Process.Start(new ProcessStartInfo("xmessage", "-geometry 150x200+300+250 high") { UseShellExecute = false });
            var tiny = Process.Start(new ProcessStartInfo("xmessage", "-geometry 60x60+900+300 tiny") { UseShellExecute = false });
            try
            {
                // This gives the windows time to map before the desktop is scanned.
                System.Threading.Thread.Sleep(1500);
                var d = new Desktop();
                d.Scan();
                var low400 = d.Platforms.Where(p => Math.Abs(p.Y - 400) < 5).ToList();
                Assert.Equal(2, low400.Count);
                Assert.InRange(low400.Min(p => p.X2), 295, 305);
                // The upper bound leaves room for a few pixels of window border past 450.
                Assert.InRange(low400.Max(p => p.X1), 450, 456);
                Assert.Contains(d.Platforms, p => Math.Abs(p.Y - 250) < 5);
                // tiny's top at y 300 is hidden by nothing, yet it must give no ledge.
                Assert.DoesNotContain(d.Platforms, p => Math.Abs(p.Y - 300) < 5);
                Assert.Single(d.Platforms, p => p.IsFloor);
            }
            finally { low.Kill(); high.Kill(); tiny.Kill(); }
        }

        [Fact]
        public void Settings_keep_what_the_file_holds_and_default_the_rest()
        {
            // The directory may not exist yet, and WriteAllText would fail without it.
            Directory.CreateDirectory(Settings.Dir);
            File.WriteAllText(Running.SettingsFile, "{ \"scale\": 2, \"sound\": false }");
            var s = Settings.Load();
            // scale and sound come from the file; volume 0.8, chatty normal and listen on are the
            // defaults.
            Assert.Equal((2.0, false, 0.8, "normal", true), (s.Scale, s.Sound, s.Volume, s.Chatty, s.Listen));
            // The file names no pets, so Pets stays null.
            Assert.Null(s.Pets);
            // A truncated file falls back wholly to defaults, as the next Equal shows.
            File.WriteAllText(Running.SettingsFile, "{ \"scale\": ");
            s = Settings.Load();
            Assert.Equal((1.0, true), (s.Scale, s.Sound));
            // Later tests then start with no settings file.
            File.Delete(Running.SettingsFile);
        }
    }
}
