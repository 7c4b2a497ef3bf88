/*
 * Exercises the main window directly: typed commands and chat, input history keys, the settings
 * dialog, the delay menu, dropping a game file and saving the log. Event handlers are invoked by
 * name through App.Call or App.Post, controls are touched inside App.Ui, and private fields are
 * read with App.Get. Results are checked in the log text, field values, menu state and files on
 * disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MTSP.Tests
{
    public class WindowTests
    {
        [Fact]
        public void CommandsRunAndChatIsWrittenWithTheName()
        {
            App.Begin("OFFLINE");
            App.Type("/help");
            App.Type("/nonsense");
            App.Type("hello there");
            Assert.Contains("/vs - Challenge a random opponent.", App.Log);
            Assert.Contains("Unknown command: /nonsense", App.Log);
            Assert.Contains(App.Member(0, "NAME") + ": hello there", App.Log);

            // /debug and /list each switch between two states on every use, so typing each twice
            // checks both directions.
            App.Type("/debug");
            Assert.Contains("Debug mode on.", App.Log);
            App.Type("/debug");
            Assert.Contains("Debug mode off.", App.Log);

            App.Type("/list");
            Assert.Equal("LIST_COMMENT_FIRST", App.Get("ListView").ToString());
            App.Type("/list");
            Assert.Equal("LIST_NAME_ONLY", App.Get("ListView").ToString());

            // After /clear the log must be empty.
            App.Type("/clear");
            Assert.Equal(string.Empty, App.Log);
        }

        [Fact]
        public void UpAndDownWalkTheLinesTyped()
        {
            App.Begin("OFFLINE");
            // History and its index are reset so lines typed in other tests don't change what Up
            // and Down return.
            App.Ui(() => { ((System.Collections.IList)App.Get("ChatHistory")).Clear(); return 0; });
            App.Set("ChatHistoryNumber", 0);
            App.Type("first");
            App.Type("second");
            TextBox input = (TextBox)App.Get("textBoxInput");
            Func<Keys, string> press = key => App.Ui(() =>
            {
                App.Call("textBoxInput_KeyDown", App.Form, new KeyEventArgs(key));
                return input.Text;
            });

            // Up from the end gives the newest line and stops at the oldest; Down past the newest
            // gives an empty box.
            Assert.Equal("second", press(Keys.Up));
            Assert.Equal("first", press(Keys.Up));
            Assert.Equal("first", press(Keys.Up));
            Assert.Equal("second", press(Keys.Down));
            Assert.Equal(string.Empty, press(Keys.Down));
        }

        [Fact]
        public void SettingsRefuseAnEmptyNameAndSaveOnOk()
        {
            App.Call("toolStripMenuItemSetting_Click", App.Form, EventArgs.Empty);
            Form option = App.Dialog();
            TextBox name = App.Ui(() => option.Controls.OfType<TextBox>().First());
            Button ok = App.Ui(() => option.Controls.OfType<Button>().First(b => b.Text == "OK"));

            App.Ui(() => name.Text = " ");
            // The click is posted with BeginInvoke so this thread can catch the message box it
            // opens with App.Dialog.
            option.BeginInvoke(new Action(ok.PerformClick));
            Form message = App.Dialog();
            Assert.NotSame(option, message);
            App.Ui(() => { message.Close(); return 0; });
            // The blank name is refused: the settings form stays open after the message closes.
            Assert.True(App.Ui(() => option.Visible));

            App.Ui(() => name.Text = "Zed");
            // A valid name closes and disposes the dialog and writes name=Zed to MTSP.ini beside
            // the test assembly.
            App.Ui(() => { ok.PerformClick(); return 0; });
            Assert.True(App.Ui(() => option.IsDisposed));
            Assert.Contains("name=Zed", File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MTSP.ini")));
        }

        [Fact]
        public void DelayMenuChecksTheChosenItemAlone()
        {
            App.Click("toolStripMenuItemDelay5");
            Assert.Equal(5u, App.Get("DelaySetting"));
            // Only the item "5" may be checked; choosing Auto sets DelaySetting back to 0.
            Assert.Equal(new[] { "5" }, App.Ui(() => ((ToolStripMenuItem)App.Get("toolStripMenuItemDelay")).DropDownItems.OfType<ToolStripMenuItem>().Where(i => i.Checked).Select(i => i.Text).ToArray()));
            App.Click("toolStripMenuItemDelayAuto");
            Assert.Equal(0u, App.Get("DelaySetting"));
            Assert.True(App.Ui(() => ((ToolStripMenuItem)App.Get("toolStripMenuItemDelayAuto")).Checked));
        }

        [Fact]
        public void ADroppedGameBecomesTheGameExecutable()
        {
            DataObject data = new DataObject(DataFormats.FileDrop, new[] { App.Game });
            DragEventArgs drag = new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
            // The setting is emptied first, so the assertion sees the value the drop wrote.
            App.Setting("Game", string.Empty);

            App.Call("MainForm_DragEnter", App.Form, drag);
            Assert.Equal(DragDropEffects.All, drag.Effect);
            App.Call("MainForm_DragDrop", App.Form, drag);
            Assert.Equal(App.Game, App.Setting("Game"));
            Assert.Contains("Game executable set: " + App.Game, App.Log);
        }

        [Fact]
        public void TheLogIsSavedAsRtfWhereTheUserPicksAndCancelSavesNothing()
        {
            // A fresh folder, so a single file in it shows the cancelled prompt wrote nothing.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            App.Type("/help");

            App.Post("toolStripMenuItemSaveLog_Click", App.Form, EventArgs.Empty);
            // The first prompt is cancelled; the next one, after /log, is answered with a path in
            // the folder.
            App.PickFile(null);
            App.Type("/log", true);
            App.PickFile(Path.Combine(folder, "log.rtf"));

            App.WaitFor(() => Directory.GetFiles(folder).Length > 0);
            Assert.Equal(new[] { Path.Combine(folder, "log.rtf") }, Directory.GetFiles(folder));
            // The saved file must begin with an RTF header.
            Assert.StartsWith("{\\rtf", File.ReadAllText(Path.Combine(folder, "log.rtf")));
        }
    }
}
