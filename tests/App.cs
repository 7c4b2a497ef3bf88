using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MTSP.Tests
{
    /// <summary>
    /// The program's main window on a UI thread of its own, loaded as at start but without the
    /// startup dialog; the tests reach its members by name.
    /// </summary>
    internal static class App
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        public static readonly MainForm Form;
        public static readonly string Game = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Game.exe");

        /// <summary>Starts the window as Program does and cancels the startup dialog, so it is offline.</summary>
        static App()
        {
            ManualResetEvent shown = new ManualResetEvent(false);
            MainForm form = null;
            // The window is made and run on its own thread, without touching this class while it
            // is being initialised.
            Thread thread = new Thread(() =>
            {
                form = new MainForm();
                form.Shown += delegate { shown.Set(); };
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            while (!shown.WaitOne(100))
            {
                StartupForm startup = Application.OpenForms.OfType<StartupForm>().FirstOrDefault();
                if (startup != null && startup.Visible)
                {
                    startup.BeginInvoke(new Action(startup.Close));
                }
            }
            Form = form;
        }

        /// <summary>Runs the action on the UI thread and waits for it.</summary>
        public static T Ui<T>(Func<T> action)
        {
            return (T)Form.Invoke(action);
        }

        public static object Call(string name, params object[] args)
        {
            return Ui(() => typeof(MainForm).GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(Form, args));
        }

        /// <summary>Starts a call on the UI thread without waiting: for one that opens a modal dialog.</summary>
        public static void Post(string name, params object[] args)
        {
            Form.BeginInvoke(new Action(() => typeof(MainForm).GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(Form, args)));
        }

        public static object Get(string name)
        {
            return Ui(() => typeof(MainForm).GetField(name, Any).GetValue(Form));
        }

        public static void Set(string name, object value)
        {
            Ui(() =>
            {
                FieldInfo field = typeof(MainForm).GetField(name, Any);
                field.SetValue(Form, value is string && field.FieldType.IsEnum ? Enum.Parse(field.FieldType, (string)value) : value);
                return 0;
            });
        }

        public static object Setting(string name, object value = null)
        {
            FieldInfo field = typeof(MainForm).Assembly.GetType("MTSP.Settings").GetField(name);
            if (value != null)
            {
                field.SetValue(null, value);
            }
            return field.GetValue(null);
        }

        public static string Log
        {
            get { return Ui(() => ((RichTextBox)Get("richTextBoxLog")).Text); }
        }

        public static string[] Rows
        {
            get { return Ui(() => ((ListBox)Get("listBoxMember")).Items.Cast<object>().Select(o => o.ToString()).ToArray()); }
        }

        /// <summary>The member's field, such as STATE, at row i of MemberList.</summary>
        public static object Member(int i, string field)
        {
            return Ui(() =>
            {
                object member = ((System.Collections.IList)Get("MemberList"))[i];
                return member.GetType().GetField(field).GetValue(member);
            });
        }

        /// <summary>Types the line into the input box and presses Enter; a line that opens a modal dialog doesn't wait.</summary>
        public static void Type(string line, bool modal = false)
        {
            Ui(() => ((TextBox)Get("textBoxInput")).Text = line);
            if (modal)
            {
                Post("textBoxInput_KeyDown", Form, new KeyEventArgs(Keys.Enter));
                return;
            }
            Call("textBoxInput_KeyDown", Form, new KeyEventArgs(Keys.Enter));
        }

        public static void Click(string item)
        {
            Ui(() =>
            {
                ((ToolStripItem)Get(item)).PerformClick();
                return 0;
            });
        }

        public static void WaitFor(Func<bool> condition, int seconds = 5)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out; log:\n" + Log);
                Thread.Sleep(50);
            }
        }

        public static void WaitLog(string text, int seconds = 5)
        {
            WaitFor(() => Log.Contains(text), seconds);
        }

        /// <summary>A form other than the main window that is open now (a dialog or message box).</summary>
        public static Form Dialog(int seconds = 5)
        {
            Form dialog = null;
            WaitFor(() => (dialog = Ui(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f != Form && f.Visible))) != null, seconds);
            return dialog;
        }

        /// <summary>Answers the file dialog that is open now: picks the path, or cancels with null.</summary>
        public static void PickFile(string path)
        {
            Form dialog = Dialog();
            Ui(() =>
            {
                if (path == null)
                {
                    dialog.Controls.OfType<Button>().First(b => b.Text == "Cancel").PerformClick();
                    return 0;
                }
                dialog.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                dialog.Controls.OfType<Button>().First(b => b.Text == "Save" || b.Text == "Open").PerformClick();
                return 0;
            });
        }

        /// <summary>Restart's reset without its dialog, then Begin in the mode.</summary>
        public static void Begin(string mode, bool hideNames = false)
        {
            Call("QuitGame");
            Call("CloseUdp", false);
            Ui(() =>
            {
                ((System.Collections.IList)Get("MemberList")).Clear();
                ((ListBox)Get("listBoxMember")).Items.Clear();
                ((RichTextBox)Get("richTextBoxLog")).Clear();
                return 0;
            });
            Set("ListView", "LIST_NAME_ONLY");
            Set("ServerMode", mode);
            Set("HideNames", hideNames);
            Call("Begin");
        }
    }

    /// <summary>The other side of the lobby, played by a UdpClient on loopback.</summary>
    internal sealed class Peer : IDisposable
    {
        public readonly UdpClient Udp;

        public Peer(int port = 0)
        {
            Udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Udp.Client.ReceiveTimeout = 5000;
        }

        public IPEndPoint EP
        {
            get { return (IPEndPoint)Udp.Client.LocalEndPoint; }
        }

        public void Send(IPEndPoint to, byte number, Action<BinaryWriter> write = null)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(stream);
            bw.Write(number);
            if (write != null)
            {
                write(bw);
            }
            byte[] data = stream.ToArray();
            Udp.Send(data, data.Length, to);
        }

        /// <summary>The next message of this number, passing over others.</summary>
        public BinaryReader Receive(byte number)
        {
            IPEndPoint remote = null;
            byte[] data;
            do
            {
                data = Udp.Receive(ref remote);
            }
            while (data[0] != number);
            BinaryReader br = new BinaryReader(new MemoryStream(data));
            br.ReadByte();
            return br;
        }

        public void Dispose()
        {
            Udp.Close();
        }
    }
}
