/*
 * Holds the user's preferences in memory and reads and writes them as one json file under the
 * roaming application-data folder. Load and Save both swallow any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace MakerFriends
{
    internal sealed class Settings
    {
        public double Scale = 1.0;
        public bool Sound = true;
        public double Volume = 0.8;
        public string Chatty = "normal"; // quiet | normal | chatty
        public bool Listen = true;
        public List<(string pack, string character)> Pets = new List<(string, string)>();

        /// <summary>Chatty knob -> multiplier: quiet 3x, normal 1x, chatty 0.4x.</summary>
        public double ChatterFactor =>
            Chatty == "quiet" ? 3.0 : Chatty == "chatty" ? 0.4 : 1.0;

        public static string Dir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MakerFriends");
        static string FilePath => Path.Combine(Dir, "settings.json");

        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                // With no file yet, every field keeps its initial value.
                if (!File.Exists(FilePath)) return s;
                var j = Json.Parse(File.ReadAllText(FilePath));
                // If reading fails partway, the fields assigned before the failure keep the file's
                // values and the rest keep their initial values.
                s.Scale = j["scale"].Num(1); s.Sound = j["sound"].Bool(true); s.Volume = j["volume"].Num(.8);
                s.Chatty = j["chatty"].Str("normal"); s.Listen = j["listen"].Bool(true);
                // Without a pets entry Pets ends up null; Save writes null as an empty list.
                s.Pets = j.Has("pets") ? j["pets"].Items.Select(p => (p["pack"].Str(""), p["character"].Str(""))).ToList() : null;
            }
            catch { }
            return s;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var obj = new Dictionary<string, object>
                {
                    {"scale",Scale},{"sound",Sound},{"volume",Volume},{"chatty",Chatty},{"listen",Listen},
                    {"pets",(Pets??new List<(string,string)>()).Select(p=>new Dictionary<string,object>{{"pack",p.pack},{"character",p.character}}).ToList()}
                };
                // The whole file is rewritten on each save, and a failed write is ignored.
                File.WriteAllText(FilePath, Json.Write(obj));
            }
            catch { }
        }
    }
}
