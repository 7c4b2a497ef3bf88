using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace MTSP.Tests
{
    public class GameTests
    {
        /// <summary>The stand-in's checksum of the values it used, in order.</summary>
        internal static uint Checksum(IEnumerable<ushort> values)
        {
            // The multiply wraps in uint, and order matters: values 1 then 2 give 1*31+2 = 33,
            // while 2 then 1 give 63.
            uint checksum = 0;
            foreach (ushort value in values)
            {
                checksum = checksum * 31 + value;
            }
            return checksum;
        }

        [Fact]
        public void FreePlayRunsTheGameToItsEndAndQuitEndsItEarly()
        {
            // With no game set, /game is refused and nothing starts.
            App.Setting("Game", string.Empty);
            App.Type("/game");
            Assert.Contains("Set the game executable", App.Log);
            App.Type("/quit");
            Assert.Contains("No game is running.", App.Log);

            App.Setting("Game", App.Game);
            App.Type("/game");
            // The second /game arrives while the first game runs and is refused.
            App.Type("/game");
            Assert.Contains("A game is running already.", App.Log);
            App.WaitLog("The game ended. frames 600 checksum", 15);

            App.Type("/game");
            App.Type("/quit");
            App.WaitLog("The game ended. frames ");
            // The quit game must end early: no second 600-frame end may follow the first.
            Assert.DoesNotMatch("ended. frames 600[^\n]*\n[^\n]*ended. frames 600", App.Log);
        }

        /// <summary>
        /// These signatures match the private MainForm methods, so reflection can bind them.
        /// </summary>
        private unsafe delegate BinaryWriter Open(_REPLAY_INFO* ri, out string path);
        private unsafe delegate void Input(ushort input, BinaryWriter bw, _REPLAY_INFO* ri, bool send_packet);
        private unsafe delegate void Close(BinaryWriter bw, _REPLAY_INFO* ri);

        private static T Method<T>(string name)
        {
            // The delegates bind to the shared form instance, so they run on its state.
            return (T)(object)Delegate.CreateDelegate(typeof(T), App.Form, typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic));
        }

        /// <summary>Writes the two players' inputs through OpenReplay, RecordInput and CloseReplay.</summary>
        private static unsafe string Record(ushort p1id, ushort[] inputs)
        {
            // The struct is a local, so its address stays fixed while the calls use the pointer.
            _REPLAY_INFO ri = new _REPLAY_INFO();
            string path;
            // P1ID is read when the replay opens. The test uses 1 here and 51 for what it calls
            // the raw layout.
            App.Set("P1ID", p1id);
            BinaryWriter bw = Method<Open>("OpenReplay")(&ri, out path);
            foreach (ushort input in inputs)
            {
                // send_packet is false, so recording sends nothing over the network.
                Method<Input>("RecordInput")(input, bw, &ri, false);
            }
            Method<Close>("CloseReplay")(bw, &ri);
            return path;
        }

        [Fact]
        public void ReplaysPlayBackTheRecordedInputsInBothLayouts()
        {
            Random random = new Random(1);
            // The 1200 values alternate players, so they are 600 frames of two inputs; i - 2 is
            // the same player's previous frame.
            ushort[] inputs = new ushort[1200];
            for (int i = 0; i < inputs.Length; i++)
            {
                // Held pads: runs of one value per player, some longer than 256 frames.
                inputs[i] = i < 2 || random.Next(i < 800 ? 400 : 20) > 0 ? inputs[Math.Max(0, i - 2)] : (ushort)random.Next(0x800);
            }
            App.Setting("Game", App.Game);
            App.Begin("OFFLINE");

            string held = Record(1, inputs);
            DataObject drop = new DataObject(DataFormats.FileDrop, new[] { held });
            // Dropping the file plays it back. Every recorded value must reach the checksum.
            App.Call("MainForm_DragDrop", App.Form, new DragEventArgs(drop, 0, 0, 0, DragDropEffects.All, DragDropEffects.None));
            App.WaitLog("frames 600 checksum " + Checksum(inputs) + "\n", 15);

            // The raw layout, cut short: the game ends where the file does.
            string raw = Record(51, new ArraySegment<ushort>(inputs, 0, 201).ToArray());
            App.Type("/replay", true);
            App.PickFile(raw);
            // 201 values are recorded. The log reports 100 frames, yet its checksum covers all
            // 201.
            App.WaitLog("frames 100 checksum " + Checksum(new ArraySegment<ushort>(inputs, 0, 201)) + "\n");
        }
    }
}
