// Stand-in for the game that MTSP drives frame by frame; the real game is a Windows program
// that can't run here. It plays 600 frames at 60 a second. Each frame it asks for player 1's
// input, then player 2's: it writes the pad value it read itself (a random held pad below
// 0x800) and uses the value read back from standard input. At its end it writes
// "frames N checksum C" to standard error; C is computed from every value used, in order.
using System;
using System.Diagnostics;
using System.Threading;

namespace Game
{
    internal static class Program
    {
        private static void Main()
        {
            var random = new Random();
            var pad = new int[2];
            var held = new int[2];
            var clock = Stopwatch.StartNew();
            uint checksum = 0;
            int frame;

            for (frame = 0; frame < 600; frame++)
            {
                for (int player = 0; player < 2; player++)
                {
                    if (held[player]-- <= 0)
                    {
                        pad[player] = random.Next(0x800);
                        held[player] = random.Next(1, 30);
                    }
                    Console.WriteLine(pad[player]);
                    string line = Console.ReadLine();
                    if (line == null)
                    {
                        Console.Error.WriteLine("frames {0} checksum {1}", frame, checksum);
                        return;
                    }
                    checksum = checksum * 31 + ushort.Parse(line);
                }

                int wait = (int)((frame + 1) * 1000L / 60 - clock.ElapsedMilliseconds);
                if (wait > 0)
                {
                    Thread.Sleep(wait);
                }
            }
            Console.Error.WriteLine("frames {0} checksum {1}", frame, checksum);
        }
    }
}
