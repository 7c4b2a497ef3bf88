using System;
using System.IO;

namespace MTSP
{
    /// <summary>
    /// MTSP.ini beside the exe, of key=value lines: read at start, written when a dialog is closed
    /// with OK. A missing file or key keeps the default.
    /// </summary>
    internal static class Settings
    {
        public static string Name = Environment.UserName;
        public static string Comment = string.Empty;
        public static string Game = string.Empty;
        public static string Address = string.Empty;
        public static int Port = 7500;

        private static string FilePath
        {
            // The file sits in the exe's base directory, not the working directory.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MTSP.ini"); }
        }

        public static void Load()
        {
            if (!File.Exists(FilePath))
            {
                return;
            }
            foreach (string line in File.ReadAllLines(FilePath))
            {
                // The line splits at the first '=', so a value may itself hold '='. Lines without
                // one are skipped, and unknown or differently cased keys are ignored.
                int i = line.IndexOf('=');
                if (i < 0)
                {
                    continue;
                }
                string value = line.Substring(i + 1);
                switch (line.Substring(0, i))
                {
                    case "name": Name = value; break;
                    case "comment": Comment = value; break;
                    case "game": Game = value; break;
                    case "address": Address = value; break;
                    // A value that isn't a number leaves Port at 0, because TryParse writes 0 on
                    // failure.
                    case "port": int.TryParse(value, out Port); break;
                }
            }
        }

        public static void Save()
        {
            // The whole file is rewritten with every key, including ones not read from it.
            File.WriteAllLines(FilePath, new[] { "name=" + Name, "comment=" + Comment, "game=" + Game, "address=" + Address, "port=" + Port });
        }
    }
}
