/*
 * Lets only one copy run by holding a named mutex for the whole session. It then starts the
 * message loop with a World built from the command-line arguments that don't begin with "-".
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace MakerFriends
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // first is false when another process already created the mutex; the using block keeps
            // it owned until Application.Run returns.
            using (var mutex = new System.Threading.Mutex(true, "MakerFriends.SingleInstance", out bool first))
            {
                // Mono's named mutexes are seen by their own process only; a locked file in the
                // settings folder is seen by every process.
                if (first && Type.GetType("Mono.Runtime") != null)
                    first = LockFile() != null;
                if (!first)
                {
                    MessageBox.Show("Maker Friends is already running. Look for its icon by the clock.",
                        "Maker Friends", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.ThreadException += (o, e) => { };
                // Arguments that aren't switches are handed to the world.
                var extra = args.Where(a => !a.StartsWith("-")).ToArray();
                Application.Run(new World(extra));
            }
        }

        // The open, locked file stays referenced until the process ends; null when another holds it.
        static System.IO.FileStream held;

        static System.IO.FileStream LockFile()
        {
            try
            {
                System.IO.Directory.CreateDirectory(Settings.Dir);
                var f = new System.IO.FileStream(System.IO.Path.Combine(Settings.Dir, "running.lock"),
                    System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);
                f.Lock(0, 1);
                return held = f;
            }
            catch (System.IO.IOException) { return null; }
        }
    }
}
