/*
 * The rules under the jobs of living pets, sounds and spawning: a World runs with a small test
 * pack whose behaviours, sounds and characters single out one rule.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace MakerFriends.Tests
{
    public class PetTests
    {
        /// <summary>A pack "test" with Bo and Pip from the basic sheet, and the given members of pet.json.</summary>
        internal static string TestPack(string json)
        {
            // Each call gets a fresh temp folder, so packs built by different tests never share
            // files; only the picture and the sound are copied from the basic pack, and pet.json
            // is written new.
            string dir = Running.Temp();
            foreach (var f in new[] { "sheet.png", "beep.wav" }) File.Copy(Path.Combine(JobTests.BasicPack, f), Path.Combine(dir, f));
            // The pack has id "test" and two 64 by 64 sprites, bo at the sheet's origin and pip
            // 128 pixels to the right; the caller's text is spliced in after the sprites member,
            // so it must be one or more whole JSON members.
            File.WriteAllText(Path.Combine(dir, "pet.json"), "{ \"format\": \"desktop-pet\", \"id\": \"test\", \"sheet\": \"sheet.png\", \"sprites\": { "
                + "\"bo\": { \"w\": 64, \"h\": 64 }, \"pip\": { \"x\": 128, \"w\": 64, \"h\": 64 } }, " + json + " }");
            return dir;
        }

        // The test pack's pets kept in the settings, so only they come back.
        static Running Live(string json, bool sound, params string[] pets)
        {
            // The settings are saved before the World starts so it reads them. Each named
            // character is paired with the pack id "test", which makes them the only pets to
            // appear. Listen is off so no audio input is taken.
            new Settings { Sound = sound, Chatty = "normal", Listen = false, Pets = pets.Select(c => ("test", c)).ToList() }.Save();
            // keep is true so the settings file just written is not deleted.
            return new Running(true, TestPack(json));
        }

        /// <summary>
        /// The trailing comma and space let another member be appended straight after it.
        /// </summary>
        const string Chars = "\"characters\": [ { \"id\": \"bo\" }, { \"id\": \"pip\" } ], ";

        [Fact]
        public void A_jumping_pet_reaches_a_window_top()
        {
            // The box is 300 wide at x 350 with its top at y 560, so its top edge spans x 350 to
            // 650 and a pet stood at x 450 is right under that ledge.
            var box = Process.Start(new ProcessStartInfo("xmessage", "-geometry 300x120+350+560 ledge") { UseShellExecute = false });
            try
            {
                using (var r = Live(Chars + "\"behaviors\": [ { \"kind\": \"jump\" } ]", false, "bo"))
                {
                    var pet = r.StandAt(450);
                    // The test passes only when the pet stands on something other than the floor
                    // with its foot within 30 pixels of the box's top.
                    Assert.True(r.Until(15, w => pet.Standing && !pet.On.IsFloor && Math.Abs(pet.Y - 560) < 30), "the pet did not jump onto the window");
                }
            }
            finally { box.Kill(); }
        }

        [Fact]
        public void A_sleeping_pet_sleeps_and_a_trick_shows_its_pose()
        {
            using (var r = Live(Chars + "\"behaviors\": [ { \"kind\": \"sleep\" } ]", false, "bo"))
            {
                var pet = r.StandAt(400);
                // sleeping is a field not exposed by Pet, so it is read by reflection on the
                // world's thread.
                Assert.True(r.Until(10, w => (bool)Running.Field(pet, "sleeping")), "the pet never slept");
            }
            using (var r = Live(Chars + "\"behaviors\": [ { \"kind\": \"trick\", \"pose\": \"bow\" } ]", false, "bo"))
            {
                var pet = r.StandAt(400);
                Assert.True(r.Until(10, w => (string)Running.Field(pet, "trickPose") == "bow"), "the pet never did its trick");
            }
            // With only a music behaviour and no music, the pet rests.
            using (var r = Live(Chars + "\"behaviors\": [ { \"kind\": \"dance\", \"when\": \"music\" } ]", false, "bo"))
            {
                var pet = r.StandAt(400);
                Thread.Sleep(1500); // past the landing's rest
                // The null-conditional turns a missing behaviour into a failed Equal instead of an
                // exception inside Invoke.
                Assert.Equal("rest", r.Get(w => ((BehaviorDef)Running.Field(pet, "beh"))?.Name));
            }
        }

        [Fact]
        public void A_pet_chases_the_cursor_and_visits_a_friend()
        {
            using (var r = Live(Chars + "\"behaviors\": [ { \"kind\": \"chase\", \"speed\": 2 } ]", false, "bo"))
            {
                var pet = r.StandAt(300);
                // The pointer goes to x 1100, so a pet starting at 300 has to cover more than 400
                // pixels to pass.
                Running.Xdo("mousemove 1100 700");
                Assert.True(r.Until(12, w => pet.X > 700), "the pet did not chase the cursor");
            }
            using (var r = Live(Chars + "\"behaviors\": [ { \"kind\": \"visit\", \"speed\": 2 } ]", false, "bo", "pip"))
            {
                var bo = r.StandAt(300);
                // The index 1 stands the second pet 500 pixels from the first; they count as met
                // once their x values are within 150.
                var pip = r.StandAt(800, 1);
                Assert.True(r.Until(15, w => Math.Abs(bo.X - pip.X) < 150), "the pets never met");
            }
        }

        [Fact]
        public void A_standing_pet_chatters()
        {
            // Sound is on and chatter maps to the voice sound, a pitch rather than a file, with
            // the every pair keeping the gaps short enough for the 4 second wait.
            using (var r = Live(Chars + "\"chatter\": { \"every\": [0.5, 1] }, \"sounds\": { \"voice\": { \"pitch\": 400 } }, \"events\": { \"chatter\": [\"voice\"] }, "
                + "\"behaviors\": [ { \"kind\": \"idle\" } ]", true, "bo"))
            {
                var pet = r.StandAt(400);
                double before = r.Get(w => (double)Running.Field(pet, "voiceUntil"));
                // Chatter has to push voiceUntil more than half a second past the value read
                // before the wait.
                Assert.True(r.Until(4, w => (double)Running.Field(pet, "voiceUntil") > before + 0.5), "the pet did not chatter");
            }
        }

        [Fact]
        public void Aliases_resolve_to_a_sound_and_loops_or_unknown_names_play_nothing()
        {
            // beep is a file sound, hello an alias to it, a and b alias each other in a loop, and
            // none is an empty list.
            using (var r = Live(Chars + "\"sounds\": { \"beep\": { \"file\": \"beep.wav\" }, \"hello\": [\"beep\"], \"a\": [\"b\"], \"b\": [\"a\"], \"none\": [] }", true, "bo"))
            {
                var pet = r.StandAt(400);
                // hello resolves through one alias to beep, so Play returns a positive result.
                Assert.True(r.Get(w => w.Play(pet, "hello")) > 0);
                // Following a to b to a must stop and play nothing rather than loop for ever.
                Assert.Equal(0, r.Get(w => w.Play(pet, "a")));
                Assert.Equal(0, r.Get(w => w.Play(pet, "none")));
                Assert.Equal(0, r.Get(w => w.Play(pet, "nowhere")));
            }
        }

        [Fact]
        public void The_pack_spawns_its_count_and_a_weightless_character_never_comes()
        {
            // With no settings file there is no saved pet list, so the pack's spawn member decides
            // which pets come.
            File.Delete(Running.SettingsFile);
            using (var r = new Running(true, TestPack("\"characters\": [ { \"id\": \"bo\", \"weight\": 0 }, { \"id\": \"pip\" } ], \"spawn\": { \"count\": 5 }")))
            {
                // Only pets from the test pack are counted; pets of any other pack are filtered
                // out.
                var ids = r.Get(w => w.Pets.Where(p => p.Pack.Id == "test").Select(p => p.Character.Id).ToArray());
                // All five are pip: the count is 5 and the weight 0 keeps bo from ever being
                // picked.
                Assert.Equal(new[] { "pip", "pip", "pip", "pip", "pip" }, ids);
            }
        }
    }
}
