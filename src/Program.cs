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
    }
}
