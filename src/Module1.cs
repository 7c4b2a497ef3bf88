using System;
using System.IO;

namespace MTSP
{
    internal static class Module1
    {
        /// <summary>Milliseconds since the system started.</summary>
        public static uint timeGetTime()
        {
            return (uint)Environment.TickCount;
        }

        /// <summary>Appends the text, with the time and where it happened, to error.log beside the exe.</summary>
        public static void WriteErrorLog(string text, string where)
        {
            try
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error.log"),
                    DateTime.Now.ToString("[yyyy/MM/dd HH:mm:ss] ") + where + ": " + text + Environment.NewLine);
            }
            catch (IOException)
            {
            }
        }
    }
}
