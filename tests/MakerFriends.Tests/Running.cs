/*
 * Test helpers: a World run as Program runs it (Application.Run on an STA thread) inside the test
 * process, reached through Invoke; the program started as a process; temp folders; xdotool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MakerFriends.Tests
{
    sealed class Running : IDisposable
    {
        public static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        public static string SettingsFile => Path.Combine(Settings.Dir, "settings.json");
        public World World;
        readonly Thread thread;

        /// <summary>Runs a World given these pack paths; the settings file is deleted first unless keep.</summary>
        public Running(bool keep, params string[] packs)
        {
            if (!keep) File.Delete(SettingsFile);
            var ready = new ManualResetEventSlim();
            thread = new Thread(() =>
            {
                World = new World(packs);
                World.Shown += (s, e) => ready.Set();
                Application.Run(World);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Assert.True(ready.Wait(20000), "the world did not start");
        }

        public Running(params string[] packs) : this(false, packs) { }

        public T Get<T>(Func<World, T> f) => (T)World.Invoke(new Func<T>(() => f(World)));
        public void Do(Action<World> f) => World.Invoke(new Action(() => f(World)));

        /// <summary>Waits up to the given seconds for cond, asked on the world's thread.</summary>
        public bool Until(double seconds, Func<World, bool> cond)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end) { if (Get(cond)) return true; Thread.Sleep(50); }
            return Get(cond);
        }

        /// <summary>Waits for every pet to stand, then stands pet i on the floor at x.</summary>
        public Pet StandAt(double x, int i = 0)
        {
            Assert.True(Until(25, w => w.Pets.All(p => p.Standing)), "the pets never stood");
            var pet = Get(w => w.Pets[i]);
            Do(w => pet.PlaceAt(x, w.Desktop.Platforms.First(p => p.IsFloor).Y));
            Assert.True(Until(5, w => pet.Standing), "the pet did not stand where it was put");
            Thread.Sleep(300);
            return pet;
        }

        /// <summary>A screen point on the pet's body, just above its foot.</summary>
        public (int x, int y) Over(Pet pet) => Get(w => ((int)pet.X, (int)pet.Y - 25));

        public void Dispose()
        {
            try { Do(w => Call(w, "Exit")); } catch (Exception) { }
            thread.Join(5000);
        }

        public static object Field(object o, string name) =>
            o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);

        public static object Call(object o, string name, params object[] args) =>
            o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);

        public static string Temp()
        {
            string d = Path.Combine(Path.GetTempPath(), "mf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>The program as a user starts it, with its settings in a folder of its own.</summary>
        public static Process Start(string config, string wave = null, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Base, "MakerFriends.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false };
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = config;
            if (wave != null) psi.EnvironmentVariables["MAKERFRIENDS_WAVE_OUT"] = wave;
            return Process.Start(psi);
        }

        /// <summary>Runs a command to its end and gives what it printed.</summary>
        public static string Run(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo("timeout", "20 " + file + " " + args) { UseShellExecute = false, RedirectStandardOutput = true });
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return o;
        }

        public static string Xdo(string args) => Run("xdotool", args);
    }
}
