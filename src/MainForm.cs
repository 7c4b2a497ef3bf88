/*
 * A lobby and netplay front end for a game executable, built on one shared UDP socket. One
 * instance hosts a member list and chat that others join, and the host relays lobby messages
 * between members. ReceivePackets takes each datagram on the socket's callback thread: ping, match
 * and spectating data are handled there, and lobby messages go to the UI thread through
 * ReceiveLobby. A match runs as follows: Challenge or ReceiveChallenge prepares NetVS, Versus
 * settles the delay, StartMatch launches the game, and RunGame on GameThread answers each pad
 * value the game writes, using LocalInput and RemoteInput, while it records a replay and fills
 * InputHistory. Spectacle sends InputHistory to spectators, who keep it in WatchHistory through
 * ReceiveWatch and feed their own game from WatchInput. All of this state is static and shared
 * between threads, and it is guarded by Monitor locks on the collections and buffers themselves.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using System.Windows.Forms;
using System.Diagnostics;

namespace MTSP
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.ListBox listBoxMember;
        private System.Windows.Forms.RichTextBox richTextBoxLog;
        private System.Windows.Forms.TextBox textBoxInput;

        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemFile;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemSaveLog;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemExit;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemOption;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemSetting;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        /// <summary>
        /// The Delay submenu holds Auto and fixed delays of 2 to 20 frames. ResetDelay finds the
        /// item to check by comparing Text with the number, so these item texts must stay the bare
        /// numbers and "Auto".
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelay;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelayAuto;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelay2;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelay3;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelay4;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelay5;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelay6;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelay7;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelay8;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelay9;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemRecordReplay;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemAllowSpectator;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemHelp;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemViewCommand;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemVersion;

        private System.Windows.Forms.ContextMenuStrip contextMenuStripMember;
        private System.Windows.Forms.ContextMenuStrip contextMenuStripLog;
        private System.Windows.Forms.ToolStripMenuItem contextMenuItemCopy;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator6;
        private System.Windows.Forms.ToolStripMenuItem contxtMenuItemSaveLog;

        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemVS;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.ToolTip toolTipMember;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemPing;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemReplay;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemWatch;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator7;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemAfterRest;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemChangeList;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelay10;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelay11;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelay12;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelay13;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelay14;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelay15;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelay16;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelay17;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelay18;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelay19;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemDelay20;
        /// <summary>
        /// 必要なデザイナ変数です。
        /// </summary>
        private System.ComponentModel.IContainer components;

        public MainForm()
        {
            //
            // Windows フォーム デザイナ サポートに必要です。
            //
            InitializeComponent();
        }

        /// <summary>
        /// The one settings window. toolStripMenuItemSetting_Click creates and shows it only when
        /// none exists or the last one was disposed; otherwise it brings the open one forward.
        /// </summary>
        private static OptionForm Option;
        /// <summary>
        /// The log colours, set in MainForm_Load. WriteMessage also uses TalkMessageColor for the
        /// timestamp at the start of every line, whatever colour the message itself has.
        /// </summary>
        private static System.Drawing.Color TalkMessageColor;
        private static System.Drawing.Color SystemMessageColor;
        private static System.Drawing.Color ErrorMessageColor;
        private static System.Drawing.Color DebugMessageColor;

        private static System.Drawing.Color NoticeBackColor;
        private static System.Drawing.Color CommentBackColor;
        private static System.Drawing.Color SecretColor;
        /// <summary>
        /// Indexed by MemberInfo.TYPE. Begin gives the host and the offline player TYPE 0, drawn
        /// blue, and a joining member TYPE 1, drawn black; the host also gives each joiner TYPE 1.
        /// </summary>
        private static System.Drawing.Color[] NameColor;
        /// <summary>
        /// Row backgrounds by state: entry 0 for state 1 (resting), entry 1 for state 2 (in a
        /// match), entry 2 for states 3 and 4 (spectating). Any other state keeps the list's normal
        /// background.
        /// </summary>
        private static System.Drawing.Color[] StateRectColor;

        /// <summary>
        /// The role Begin opens the socket in: SERVER binds Settings.Port and hosts, CLIENT binds a
        /// free port and joins HostEP, and OFFLINE opens no socket at all.
        /// </summary>
        internal static MainForm.SERVER_MODE ServerMode;
        /// <summary>
        /// How rows show members. Once LIST_COMMENT_ONLY is set, ChangeListView keeps it, and only
        /// Restart sets LIST_NAME_ONLY again.
        /// </summary>
        private static MainForm.LIST_VIEW ListView;
        /// <summary>
        /// The replay to play next. When it is null or empty, StartGame asks for a file through
        /// openFileDialog1.
        /// </summary>
        private static string ReplayFilePath;

        /// <summary>
        /// Builds the menu bar, the member list on the left of the splitter, and the read-only log
        /// above the input line on the right. Auto delay, Save replays and Allow spectators start
        /// checked, and MainForm_Load copies the last one into AllowWatch. The input line takes at
        /// most 127 characters.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.toolStripMenuItemFile = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemReplay = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemSaveLog = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemExit = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemOption = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemSetting = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemDelay = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemDelayAuto = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemDelay2 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemDelay3 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemDelay4 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemDelay5 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemDelay6 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemDelay7 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemDelay8 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemDelay9 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemDelay10 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemDelay11 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemDelay12 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemDelay13 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemDelay14 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemDelay15 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemDelay16 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemDelay17 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemDelay18 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemDelay19 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemDelay20 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemRecordReplay = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemAllowSpectator = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator7 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemAfterRest = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemViewCommand = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemChangeList = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemVersion = new System.Windows.Forms.ToolStripMenuItem();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.listBoxMember = new System.Windows.Forms.ListBox();
            this.contextMenuStripMember = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripMenuItemVS = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemWatch = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemPing = new System.Windows.Forms.ToolStripMenuItem();
            this.richTextBoxLog = new System.Windows.Forms.RichTextBox();
            this.contextMenuStripLog = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.contextMenuItemCopy = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
            this.contxtMenuItemSaveLog = new System.Windows.Forms.ToolStripMenuItem();
            this.textBoxInput = new System.Windows.Forms.TextBox();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.toolTipMember = new System.Windows.Forms.ToolTip(this.components);
            this.menuStrip1.SuspendLayout();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.contextMenuStripMember.SuspendLayout();
            this.contextMenuStripLog.SuspendLayout();
            this.SuspendLayout();
			// 
			// menuStrip1
			// 
			this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.toolStripMenuItemFile,
			this.toolStripMenuItemOption,
			this.toolStripMenuItemHelp});
			this.menuStrip1.Location = new System.Drawing.Point(0, 0);
			this.menuStrip1.Name = "menuStrip1";
			this.menuStrip1.Size = new System.Drawing.Size(640, 24);
			this.menuStrip1.TabIndex = 0;
			this.menuStrip1.Text = "menuStrip1";
			// 
			// toolStripMenuItemFile
			// 
			this.toolStripMenuItemFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.toolStripMenuItemReplay,
			this.toolStripMenuItemSaveLog,
			this.toolStripSeparator1,
			this.toolStripMenuItemExit});
			this.toolStripMenuItemFile.Name = "toolStripMenuItemFile";
			this.toolStripMenuItemFile.Size = new System.Drawing.Size(66, 20);
			this.toolStripMenuItemFile.Text = "File (&F)";
			// 
			// toolStripMenuItemReplay
			// 
			this.toolStripMenuItemReplay.Name = "toolStripMenuItemReplay";
			this.toolStripMenuItemReplay.Size = new System.Drawing.Size(188, 22);
			this.toolStripMenuItemReplay.Text = "Replay file playback (&R)";
			this.toolStripMenuItemReplay.Click += new System.EventHandler(this.toolStripMenuItemReplay_Click);
			// 
			// toolStripMenuItemSaveLog
			// 
			this.toolStripMenuItemSaveLog.Name = "toolStripMenuItemSaveLog";
			this.toolStripMenuItemSaveLog.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S)));
			this.toolStripMenuItemSaveLog.Size = new System.Drawing.Size(188, 22);
			this.toolStripMenuItemSaveLog.Text = "Save log (&S)";
			this.toolStripMenuItemSaveLog.Click += new System.EventHandler(this.toolStripMenuItemSaveLog_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(185, 6);
			// 
			// toolStripMenuItemExit
			// 
			this.toolStripMenuItemExit.Name = "toolStripMenuItemExit";
			this.toolStripMenuItemExit.Size = new System.Drawing.Size(188, 22);
			this.toolStripMenuItemExit.Text = "Exit (&X)";
			this.toolStripMenuItemExit.Click += new System.EventHandler(this.toolStripMenuItemExit_Click);
			// 
			// toolStripMenuItemOption
			// 
			this.toolStripMenuItemOption.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.toolStripMenuItemSetting,
			this.toolStripSeparator2,
			this.toolStripMenuItemDelay,
			this.toolStripSeparator3,
			this.toolStripMenuItemRecordReplay,
			this.toolStripMenuItemAllowSpectator,
			this.toolStripSeparator7,
			this.toolStripMenuItemAfterRest});
			this.toolStripMenuItemOption.Name = "toolStripMenuItemOption";
			this.toolStripMenuItemOption.Size = new System.Drawing.Size(76, 20);
			this.toolStripMenuItemOption.Text = "Options (&O)";
			// 
			// toolStripMenuItemSetting
			// 
			this.toolStripMenuItemSetting.Name = "toolStripMenuItemSetting";
			this.toolStripMenuItemSetting.Size = new System.Drawing.Size(212, 22);
			this.toolStripMenuItemSetting.Text = "Settings (&S)";
			this.toolStripMenuItemSetting.Click += new System.EventHandler(this.toolStripMenuItemSetting_Click);
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(209, 6);
			// 
			// toolStripMenuItemDelay
			// 
			this.toolStripMenuItemDelay.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.toolStripMenuItemDelayAuto,
			this.toolStripSeparator4,
			this.toolStripMenuItemDelay2,
			this.toolStripMenuItemDelay3,
			this.toolStripMenuItemDelay4,
			this.toolStripMenuItemDelay5,
			this.toolStripMenuItemDelay6,
			this.toolStripMenuItemDelay7,
			this.toolStripMenuItemDelay8,
			this.toolStripMenuItemDelay9,
			this.toolStripMenuItemDelay10,
			this.toolStripMenuItemDelay11,
			this.toolStripMenuItemDelay12,
			this.toolStripMenuItemDelay13,
			this.toolStripMenuItemDelay14,
			this.toolStripMenuItemDelay15,
			this.toolStripMenuItemDelay16,
			this.toolStripMenuItemDelay17,
			this.toolStripMenuItemDelay18,
			this.toolStripMenuItemDelay19,
			this.toolStripMenuItemDelay20});
			this.toolStripMenuItemDelay.Name = "toolStripMenuItemDelay";
			this.toolStripMenuItemDelay.Size = new System.Drawing.Size(212, 22);
			this.toolStripMenuItemDelay.Text = "Delay (&D)";
			// 
			// toolStripMenuItemDelayAuto
			// 
			this.toolStripMenuItemDelayAuto.Checked = true;
			this.toolStripMenuItemDelayAuto.CheckState = System.Windows.Forms.CheckState.Checked;
			this.toolStripMenuItemDelayAuto.Name = "toolStripMenuItemDelayAuto";
			this.toolStripMenuItemDelayAuto.Size = new System.Drawing.Size(94, 22);
			this.toolStripMenuItemDelayAuto.Text = "Auto";
			this.toolStripMenuItemDelayAuto.Click += new System.EventHandler(this.toolStripMenuItemDelayAuto_Click);
			// 
			// toolStripSeparator4
			// 
			this.toolStripSeparator4.Name = "toolStripSeparator4";
			this.toolStripSeparator4.Size = new System.Drawing.Size(91, 6);
			// 
			// toolStripMenuItemDelay2
			// 
			this.toolStripMenuItemDelay2.Name = "toolStripMenuItemDelay2";
			this.toolStripMenuItemDelay2.Size = new System.Drawing.Size(94, 22);
			this.toolStripMenuItemDelay2.Text = "2";
			this.toolStripMenuItemDelay2.Click += new System.EventHandler(this.toolStripMenuItemDelay2_Click);
			// 
			// toolStripMenuItemDelay3
			// 
			this.toolStripMenuItemDelay3.Name = "toolStripMenuItemDelay3";
			this.toolStripMenuItemDelay3.Size = new System.Drawing.Size(94, 22);
			this.toolStripMenuItemDelay3.Text = "3";
			this.toolStripMenuItemDelay3.Click += new System.EventHandler(this.toolStripMenuItemDelay3_Click);
			// 
			// toolStripMenuItemDelay4
			// 
			this.toolStripMenuItemDelay4.Name = "toolStripMenuItemDelay4";
			this.toolStripMenuItemDelay4.Size = new System.Drawing.Size(94, 22);
			this.toolStripMenuItemDelay4.Text = "4";
			this.toolStripMenuItemDelay4.Click += new System.EventHandler(this.toolStripMenuItemDelay4_Click);
			// 
			// toolStripMenuItemDelay5
			// 
			this.toolStripMenuItemDelay5.Name = "toolStripMenuItemDelay5";
			this.toolStripMenuItemDelay5.Size = new System.Drawing.Size(94, 22);
			this.toolStripMenuItemDelay5.Text = "5";
			this.toolStripMenuItemDelay5.Click += new System.EventHandler(this.toolStripMenuItemDelay5_Click);
			// 
			// toolStripMenuItemDelay6
			// 
			this.toolStripMenuItemDelay6.Name = "toolStripMenuItemDelay6";
			this.toolStripMenuItemDelay6.Size = new System.Drawing.Size(94, 22);
			this.toolStripMenuItemDelay6.Text = "6";
			this.toolStripMenuItemDelay6.Click += new System.EventHandler(this.toolStripMenuItemDelay6_Click);
			// 
			// toolStripMenuItemDelay7
			// 
			this.toolStripMenuItemDelay7.Name = "toolStripMenuItemDelay7";
			this.toolStripMenuItemDelay7.Size = new System.Drawing.Size(94, 22);
			this.toolStripMenuItemDelay7.Text = "7";
			this.toolStripMenuItemDelay7.Click += new System.EventHandler(this.toolStripMenuItemDelay7_Click);
			// 
			// toolStripMenuItemDelay8
			// 
			this.toolStripMenuItemDelay8.Name = "toolStripMenuItemDelay8";
			this.toolStripMenuItemDelay8.Size = new System.Drawing.Size(94, 22);
			this.toolStripMenuItemDelay8.Text = "8";
			this.toolStripMenuItemDelay8.Click += new System.EventHandler(this.toolStripMenuItemDelay8_Click);
			// 
			// toolStripMenuItemDelay9
			// 
			this.toolStripMenuItemDelay9.Name = "toolStripMenuItemDelay9";
			this.toolStripMenuItemDelay9.Size = new System.Drawing.Size(94, 22);
			this.toolStripMenuItemDelay9.Text = "9";
			this.toolStripMenuItemDelay9.Click += new System.EventHandler(this.toolStripMenuItemDelay9_Click);
			// 
			// toolStripMenuItemDelay10
			// 
			this.toolStripMenuItemDelay10.Name = "toolStripMenuItemDelay10";
			this.toolStripMenuItemDelay10.Size = new System.Drawing.Size(94, 22);
			this.toolStripMenuItemDelay10.Text = "10";
			this.toolStripMenuItemDelay10.Click += new System.EventHandler(this.toolStripMenuItemDelay10_Click);
			// 
			// toolStripMenuItemDelay11
			// 
			this.toolStripMenuItemDelay11.Name = "toolStripMenuItemDelay11";
			this.toolStripMenuItemDelay11.Size = new System.Drawing.Size(94, 22);
			this.toolStripMenuItemDelay11.Text = "11";
			this.toolStripMenuItemDelay11.Click += new System.EventHandler(this.toolStripMenuItemDelay11_Click);
			// 
			// toolStripMenuItemDelay12
			// 
			this.toolStripMenuItemDelay12.Name = "toolStripMenuItemDelay12";
			this.toolStripMenuItemDelay12.Size = new System.Drawing.Size(94, 22);
			this.toolStripMenuItemDelay12.Text = "12";
			this.toolStripMenuItemDelay12.Click += new System.EventHandler(this.toolStripMenuItemDelay12_Click);
			// 
			// toolStripMenuItemDelay13
			// 
			this.toolStripMenuItemDelay13.Name = "toolStripMenuItemDelay13";
			this.toolStripMenuItemDelay13.Size = new System.Drawing.Size(94, 22);
			this.toolStripMenuItemDelay13.Text = "13";
			this.toolStripMenuItemDelay13.Click += new System.EventHandler(this.toolStripMenuItemDelay13_Click);
			// 
			// toolStripMenuItemDelay14
			// 
			this.toolStripMenuItemDelay14.Name = "toolStripMenuItemDelay14";
			this.toolStripMenuItemDelay14.Size = new System.Drawing.Size(94, 22);
			this.toolStripMenuItemDelay14.Text = "14";
			this.toolStripMenuItemDelay14.Click += new System.EventHandler(this.toolStripMenuItemDelay14_Click);
			// 
			// toolStripMenuItemDelay15
			// 
			this.toolStripMenuItemDelay15.Name = "toolStripMenuItemDelay15";
			this.toolStripMenuItemDelay15.Size = new System.Drawing.Size(94, 22);
			this.toolStripMenuItemDelay15.Text = "15";
			this.toolStripMenuItemDelay15.Click += new System.EventHandler(this.toolStripMenuItemDelay15_Click);
			// 
			// toolStripMenuItemDelay16
			// 
			this.toolStripMenuItemDelay16.Name = "toolStripMenuItemDelay16";
			this.toolStripMenuItemDelay16.Size = new System.Drawing.Size(94, 22);
			this.toolStripMenuItemDelay16.Text = "16";
			this.toolStripMenuItemDelay16.Click += new System.EventHandler(this.toolStripMenuItemDelay16_Click);
			// 
			// toolStripMenuItemDelay17
			// 
			this.toolStripMenuItemDelay17.Name = "toolStripMenuItemDelay17";
			this.toolStripMenuItemDelay17.Size = new System.Drawing.Size(94, 22);
			this.toolStripMenuItemDelay17.Text = "17";
			this.toolStripMenuItemDelay17.Click += new System.EventHandler(this.toolStripMenuItemDelay17_Click);
			// 
			// toolStripMenuItemDelay18
			// 
			this.toolStripMenuItemDelay18.Name = "toolStripMenuItemDelay18";
			this.toolStripMenuItemDelay18.Size = new System.Drawing.Size(94, 22);
			this.toolStripMenuItemDelay18.Text = "18";
			this.toolStripMenuItemDelay18.Click += new System.EventHandler(this.toolStripMenuItemDelay18_Click);
			// 
			// toolStripMenuItemDelay19
			// 
			this.toolStripMenuItemDelay19.Name = "toolStripMenuItemDelay19";
			this.toolStripMenuItemDelay19.Size = new System.Drawing.Size(94, 22);
			this.toolStripMenuItemDelay19.Text = "19";
			this.toolStripMenuItemDelay19.Click += new System.EventHandler(this.toolStripMenuItemDelay19_Click);
			// 
			// toolStripMenuItemDelay20
			// 
			this.toolStripMenuItemDelay20.Name = "toolStripMenuItemDelay20";
			this.toolStripMenuItemDelay20.Size = new System.Drawing.Size(94, 22);
			this.toolStripMenuItemDelay20.Text = "20";
			this.toolStripMenuItemDelay20.Click += new System.EventHandler(this.toolStripMenuItemDelay20_Click);
			// 
			// toolStripSeparator3
			// 
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new System.Drawing.Size(209, 6);
			// 
			// toolStripMenuItemRecordReplay
			// 
			this.toolStripMenuItemRecordReplay.Checked = true;
			this.toolStripMenuItemRecordReplay.CheckState = System.Windows.Forms.CheckState.Checked;
			this.toolStripMenuItemRecordReplay.Name = "toolStripMenuItemRecordReplay";
			this.toolStripMenuItemRecordReplay.Size = new System.Drawing.Size(212, 22);
			this.toolStripMenuItemRecordReplay.Text = "Save replays (&R)";
			this.toolStripMenuItemRecordReplay.Click += new System.EventHandler(this.toolStripMenuItemRecordReplay_Click);
			// 
			// toolStripMenuItemAllowSpectator
			// 
			this.toolStripMenuItemAllowSpectator.Checked = true;
			this.toolStripMenuItemAllowSpectator.CheckState = System.Windows.Forms.CheckState.Checked;
			this.toolStripMenuItemAllowSpectator.Name = "toolStripMenuItemAllowSpectator";
			this.toolStripMenuItemAllowSpectator.Size = new System.Drawing.Size(212, 22);
			this.toolStripMenuItemAllowSpectator.Text = "Allow spectators (&A)";
			this.toolStripMenuItemAllowSpectator.Click += new System.EventHandler(this.toolStripMenuItemAllowSpectator_Click);
			// 
			// toolStripSeparator7
			// 
			this.toolStripSeparator7.Name = "toolStripSeparator7";
			this.toolStripSeparator7.Size = new System.Drawing.Size(209, 6);
			// 
			// toolStripMenuItemAfterRest
			// 
			this.toolStripMenuItemAfterRest.Name = "toolStripMenuItemAfterRest";
			this.toolStripMenuItemAfterRest.Size = new System.Drawing.Size(212, 22);
			this.toolStripMenuItemAfterRest.Text = "Rest after each netplay session (&N)";
			this.toolStripMenuItemAfterRest.Click += new System.EventHandler(this.toolStripMenuItemAfterRest_Click);
			// 
			// toolStripMenuItemHelp
			// 
			this.toolStripMenuItemHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.toolStripMenuItemViewCommand,
			this.toolStripMenuItemChangeList,
			this.toolStripSeparator5,
			this.toolStripMenuItemVersion});
			this.toolStripMenuItemHelp.Name = "toolStripMenuItemHelp";
			this.toolStripMenuItemHelp.ShortcutKeyDisplayString = "Ctrl+L";
			this.toolStripMenuItemHelp.Size = new System.Drawing.Size(62, 20);
			this.toolStripMenuItemHelp.Text = "Help (&H)";
			// 
			// toolStripMenuItemViewCommand
			// 
			this.toolStripMenuItemViewCommand.Name = "toolStripMenuItemViewCommand";
			this.toolStripMenuItemViewCommand.Size = new System.Drawing.Size(177, 22);
			this.toolStripMenuItemViewCommand.Text = "Command list (&C)";
			this.toolStripMenuItemViewCommand.Click += new System.EventHandler(this.toolStripMenuItemViewCommand_Click);
			// 
			// toolStripMenuItemChangeList
			// 
			this.toolStripMenuItemChangeList.Name = "toolStripMenuItemChangeList";
			this.toolStripMenuItemChangeList.ShortcutKeys = System.Windows.Forms.Keys.F2;
			this.toolStripMenuItemChangeList.Size = new System.Drawing.Size(177, 22);
			this.toolStripMenuItemChangeList.Text = "Toggle list style (&L)";
			this.toolStripMenuItemChangeList.Click += new System.EventHandler(this.toolStripMenuItemChangeList_Click);
			// 
			// toolStripSeparator5
			// 
			this.toolStripSeparator5.Name = "toolStripSeparator5";
			this.toolStripSeparator5.Size = new System.Drawing.Size(174, 6);
			// 
			// toolStripMenuItemVersion
			// 
			this.toolStripMenuItemVersion.Name = "toolStripMenuItemVersion";
			this.toolStripMenuItemVersion.Size = new System.Drawing.Size(177, 22);
			this.toolStripMenuItemVersion.Text = "About (&A)";
			this.toolStripMenuItemVersion.Click += new System.EventHandler(this.toolStripMenuItemVersion_Click);
			// 
			// splitContainer1
			// 
			this.splitContainer1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer1.Location = new System.Drawing.Point(0, 24);
			this.splitContainer1.Name = "splitContainer1";
			// 
			// splitContainer1.Panel1
			// 
			this.splitContainer1.Panel1.Controls.Add(this.listBoxMember);
			// 
			// splitContainer1.Panel2
			// 
			this.splitContainer1.Panel2.Controls.Add(this.richTextBoxLog);
			this.splitContainer1.Panel2.Controls.Add(this.textBoxInput);
			this.splitContainer1.Size = new System.Drawing.Size(592, 426);
			this.splitContainer1.SplitterDistance = 120;
			this.splitContainer1.TabIndex = 2;
			this.splitContainer1.TabStop = false;
			// 
			// listBoxMember
			// 
			this.listBoxMember.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.listBoxMember.ContextMenuStrip = this.contextMenuStripMember;
			this.listBoxMember.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listBoxMember.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
			this.listBoxMember.FormattingEnabled = true;
			this.listBoxMember.ItemHeight = 12;
			this.listBoxMember.Location = new System.Drawing.Point(0, 0);
			this.listBoxMember.Name = "listBoxMember";
			this.listBoxMember.Size = new System.Drawing.Size(118, 424);
			this.listBoxMember.TabIndex = 2;
			this.listBoxMember.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.listBoxMember_MouseDoubleClick);
			this.listBoxMember.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.listBoxMember_DrawItem);
			this.listBoxMember.MouseMove += new System.Windows.Forms.MouseEventHandler(this.listBoxMember_MouseMove);
			// 
			// contextMenuStripMember
			// 
			this.contextMenuStripMember.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.toolStripMenuItemVS,
			this.toolStripMenuItemWatch,
			this.toolStripMenuItemPing});
			this.contextMenuStripMember.Name = "contextMenuStrip1";
			this.contextMenuStripMember.ShowImageMargin = false;
			this.contextMenuStripMember.Size = new System.Drawing.Size(89, 70);
			this.contextMenuStripMember.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStripMember_Opening);
			// 
			// toolStripMenuItemVS
			// 
			this.toolStripMenuItemVS.Name = "toolStripMenuItemVS";
			this.toolStripMenuItemVS.Size = new System.Drawing.Size(88, 22);
			this.toolStripMenuItemVS.Text = "Challenge";
			this.toolStripMenuItemVS.Click += new System.EventHandler(this.toolStripMenuItemVS_Click);
			// 
			// toolStripMenuItemWatch
			// 
			this.toolStripMenuItemWatch.Name = "toolStripMenuItemWatch";
			this.toolStripMenuItemWatch.Size = new System.Drawing.Size(88, 22);
			this.toolStripMenuItemWatch.Text = "Spectate";
			this.toolStripMenuItemWatch.Click += new System.EventHandler(this.toolStripMenuItemWatch_Click);
			// 
			// toolStripMenuItemPing
			// 
			this.toolStripMenuItemPing.Name = "toolStripMenuItemPing";
			this.toolStripMenuItemPing.Size = new System.Drawing.Size(88, 22);
			this.toolStripMenuItemPing.Text = "Ping";
			this.toolStripMenuItemPing.Click += new System.EventHandler(this.toolStripMenuItemPing_Click);
			// 
			// richTextBoxLog
			// 
			this.richTextBoxLog.BackColor = System.Drawing.SystemColors.Window;
			this.richTextBoxLog.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.richTextBoxLog.ContextMenuStrip = this.contextMenuStripLog;
			this.richTextBoxLog.Dock = System.Windows.Forms.DockStyle.Fill;
			this.richTextBoxLog.Location = new System.Drawing.Point(0, 0);
			this.richTextBoxLog.Name = "richTextBoxLog";
			this.richTextBoxLog.ReadOnly = true;
			this.richTextBoxLog.Size = new System.Drawing.Size(514, 405);
			this.richTextBoxLog.TabIndex = 0;
			this.richTextBoxLog.TabStop = false;
			this.richTextBoxLog.Text = "";
			this.richTextBoxLog.WordWrap = false;
			this.richTextBoxLog.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.richTextBoxLog_LinkClicked);
			// 
			// contextMenuStripLog
			// 
			this.contextMenuStripLog.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.contextMenuItemCopy,
			this.toolStripSeparator6,
			this.contxtMenuItemSaveLog});
			this.contextMenuStripLog.Name = "contextMenuStrip2";
			this.contextMenuStripLog.ShowImageMargin = false;
			this.contextMenuStripLog.Size = new System.Drawing.Size(150, 54);
			// 
			// contextMenuItemCopy
			// 
			this.contextMenuItemCopy.Name = "contextMenuItemCopy";
			this.contextMenuItemCopy.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.C)));
			this.contextMenuItemCopy.Size = new System.Drawing.Size(149, 22);
			this.contextMenuItemCopy.Text = "Copy (&C)";
			this.contextMenuItemCopy.Click += new System.EventHandler(this.contextMenuItemCopy_Click);
			// 
			// toolStripSeparator6
			// 
			this.toolStripSeparator6.Name = "toolStripSeparator6";
			this.toolStripSeparator6.Size = new System.Drawing.Size(146, 6);
			// 
			// contxtMenuItemSaveLog
			// 
			this.contxtMenuItemSaveLog.Name = "contxtMenuItemSaveLog";
			this.contxtMenuItemSaveLog.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S)));
			this.contxtMenuItemSaveLog.Size = new System.Drawing.Size(149, 22);
			this.contxtMenuItemSaveLog.Text = "Save log (&S)";
			this.contxtMenuItemSaveLog.Click += new System.EventHandler(this.toolStripMenuItemSaveLog_Click);
			// 
			// textBoxInput
			// 
			this.textBoxInput.BackColor = System.Drawing.SystemColors.Window;
			this.textBoxInput.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.textBoxInput.Location = new System.Drawing.Point(0, 305);
			this.textBoxInput.MaxLength = 127;
			this.textBoxInput.Name = "textBoxInput";
			this.textBoxInput.Size = new System.Drawing.Size(514, 19);
			this.textBoxInput.TabIndex = 0;
			this.textBoxInput.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBoxInput_KeyDown);
			// 
			// openFileDialog1
			// 
			this.openFileDialog1.Filter = "MT Replay file (*.mtr)|*.mtr";
			this.openFileDialog1.Title = "Replay File for MTSP";
			// 
			// MainForm
			// 
			this.AllowDrop = true;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(640, 450);
			this.Controls.Add(this.splitContainer1);
			this.Controls.Add(this.menuStrip1);
			this.MainMenuStrip = this.menuStrip1;
			this.Name = "MainForm";
			this.Text = "MTSP";
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.Shown += new System.EventHandler(this.MainForm_Shown);
			this.DragDrop += new System.Windows.Forms.DragEventHandler(this.MainForm_DragDrop);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
			this.DragEnter += new System.Windows.Forms.DragEventHandler(this.MainForm_DragEnter);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
			this.menuStrip1.ResumeLayout(false);
			this.menuStrip1.PerformLayout();
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel2.ResumeLayout(false);
			this.splitContainer1.Panel2.PerformLayout();
			this.splitContainer1.ResumeLayout(false);
			this.contextMenuStripMember.ResumeLayout(false);
			this.contextMenuStripLog.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();	
        }

        /// <summary>
        /// Set when the form starts closing. CloseUdp copies it back into AfterCloseUDP, so
        /// receiving stays off from then on.
        /// </summary>
        private static bool IsFormClosing;

        /// <summary>
        /// The lines typed in the input box, for recall with Up and Down. WriteMessage also locks
        /// this list, so log appends coming from several threads don't interleave.
        /// </summary>
        private static System.Collections.Generic.List<string> ChatHistory;
        private static int ChatHistoryNumber;
        /// <summary>
        /// Once Begin has run, row 0 is the local player and each further row is a lobby member.
        /// The list box rows must stay in the same order, since code reads MemberList[i] for row i.
        /// </summary>
        private static System.Collections.Generic.List<MainForm.MemberInfo> MemberList;
        /// <summary>
        /// The host's last given member ID. ReceiveLobby pre-increments it, so after Begin resets
        /// it the first joiner gets 1.
        /// </summary>
        private static ushort IDCounter;
        /// <summary>
        /// When the latest Ping menu request went out. A pong is timed against this value, so only
        /// the most recent request is measured correctly.
        /// </summary>
        private static uint Ping;
        /// <summary>
        /// Runs RunGame. While this thread is alive, StartGame refuses to start another game, and
        /// Challenge and ReceiveChallenge treat the player as busy.
        /// </summary>
        private static Thread GameThread;
        /// <summary>
        /// The single socket for lobby, match and spectating messages. It is null when offline,
        /// after a failed open and after CloseUdp.
        /// </summary>
        private static UdpClient UDP;
        /// <summary>
        /// The lobby's name. It stays null until hosting starts or a welcome arrives; Begin's join
        /// timer and ReceiveLobby's welcome case both test it.
        /// </summary>
        private static string ServerName;
        /// <summary>
        /// While this is true, ReceivePackets drops what arrives and Restart does nothing. It is
        /// true during the socket close in CloseUdp, and for good once the form starts closing.
        /// </summary>
        private static bool AfterCloseUDP;
        private static Thread SonarThread;
        private static bool Ranging;
        private static bool SonarSleeping;
        private static Thread VersusThread;
        /// <summary>
        /// The state of one match with one opponent, used by the UI, receive and game threads. The
        /// handshake fields are guarded by locking the object itself, the remote fields by locking
        /// REMOTE, and the local fields by locking LOCAL.
        /// </summary>
        private class VersusInfo
        {
            /// <summary>
            /// The number of the delay ping in flight. ReceiveVersus times only the pong carrying
            /// this number.
            /// </summary>
            public uint SEQUENCE;
            public bool SLEEPING;
            /// <summary>
            /// 0 while no answer has come, 1 when the challenge was accepted, and -1 when it was
            /// refused or when message 14 says the opponent's game has ended.
            /// </summary>
            public int WAITING;
            public uint START_UP;

            public IPEndPoint IP_EP;
            /// <summary>
            /// Send and answer times of the four delay pings. Versus starts each PONG at PING +
            /// 1000, so a pong that never comes counts as 1000.
            /// </summary>
            public uint[] PING;
            public uint[] PONG;

            /// <summary>
            /// The number of frames between reading a local input and using it. It is also how many
            /// extra inputs each input message carries.
            /// </summary>
            public uint DELAY;
            /// <summary>
            /// Send thinning in LocalInput. With 0, every frame is sent. With 1, a frame is skipped
            /// when L_FRAME is one below a multiple of INTERVAL2. With a larger value, only
            /// multiples of INTERVAL are sent.
            /// </summary>
            public uint INTERVAL;
            public uint INTERVAL2;
            /// <summary>
            /// The reused input message. Byte 0 holds 13, set by NewVersus; bytes 1-4 hold the
            /// frame number, then the inputs follow.
            /// </summary>
            public byte[] SEND;

            /// <summary>
            /// Ring of local inputs. Each input is stored DELAY slots ahead of L_READ and is used
            /// when L_READ reaches that slot.
            /// </summary>
            public ushort[] LOCAL;
            /// <summary>
            /// The count of local frames handled so far. It is sent as the frame number of slot
            /// L_READ.
            /// </summary>
            public uint L_FRAME;
            public int L_READ;
            /// <summary>
            /// Ring of the opponent's inputs; the slot is the frame number modulo the ring length.
            /// </summary>
            public ushort[] REMOTE;
            /// <summary>
            /// The next remote frame expected. Every frame below it is held.
            /// </summary>
            public uint R_FRAME;
            /// <summary>
            /// How many remote inputs RemoteInput has handed out. RemoteInput waits while R_FRAME
            /// is not above this count.
            /// </summary>
            public int R_READ;
        }
        /// <summary>
        /// The current match, or null. Challenge and ReceiveChallenge set it; it is cleared when
        /// the handshake fails, when the game can't start and when the game ends. Spectacle reads
        /// null as the end of the match.
        /// </summary>
        private static MainForm.VersusInfo NetVS;
        /// <summary>
        /// Runs Spectacle for the length of a match and for a few seconds after it.
        /// </summary>
        private static Thread SpectacleThread;
        /// <summary>
        /// A member watching this player's match. FRAME is how many InputHistory entries that
        /// member has acknowledged.
        /// </summary>
        private class SpectatorInfo
        {
            public ushort ID;
            public IPEndPoint IP_EP;
            public uint FRAME;
        }
        /// <summary>
        /// The members spectating this player. The list is also the lock for its own changes.
        /// </summary>
        private static System.Collections.Generic.List<SpectatorInfo> SpectatorList;
        /// <summary>
        /// Mirrors the Allow spectators menu item. While it is false, watch requests are refused
        /// and RunGame keeps no inputs in InputHistory.
        /// </summary>
        private static bool AllowWatch;
        /// <summary>
        /// 0 while no watched game runs, 1 while it runs, and 2 while its GameThread waits in
        /// WatchInput for data. In state 2, QuitWatch must pulse WatchHistory to wake that thread.
        /// </summary>
        private static uint WaitingWatch;
        /// <summary>
        /// The endpoint this player spectates. ReceiveWatch ignores data from any other endpoint,
        /// and ReceiveLobby ignores refusals from any other endpoint.
        /// </summary>
        private static IPEndPoint WatchTarget;
        private static ushort TargetID;
        /// <summary>
        /// The member IDs of player 1 and player 2 in the current or watched match. P1ID becomes
        /// the replay header and both IDs go into every spectator message.
        /// </summary>
        private static ushort P1ID;
        private static ushort P2ID;
        /// <summary>
        /// How many watched entries WatchHistory holds, which is also the next index expected.
        /// </summary>
        private static uint WatchFrame;
        /// <summary>
        /// Ring of the watched match's inputs, with both players interleaved as in InputHistory.
        /// WatchInput waits on it as a lock.
        /// </summary>
        private static ushort[] WatchHistory;

        /// <summary>
        /// Called by RunGame once per local frame. It queues the new input DELAY frames ahead,
        /// sends the queued inputs to the opponent and returns the input due now. With DELAY 3 and
        /// L_READ 10, the new input goes into slot 13 and the value in slot 10, stored three calls
        /// earlier, is returned. The first DELAY calls return 0 from the fresh array.
        /// </summary>
        private ushort LocalInput(ushort input)
        {
            // When bits 0 and 1 are both set, bit 1 is cleared, so 7 becomes 5. The two bits never
            // go out together.
            if ((input & 3) == 3)
            {
                input &= 0xFFFD;
            }

            Monitor.Enter(NetVS.LOCAL);

            try
            {
                NetVS.LOCAL[(int)((uint)(NetVS.L_READ + (int)NetVS.DELAY) % (uint)NetVS.LOCAL.Length)] = input;
                input = NetVS.LOCAL[NetVS.L_READ];

                bool send = true;
                // With INTERVAL 2, frames 0, 2 and 4 are sent and odd frames are not. With
                // INTERVAL 1 and INTERVAL2 4, frames 3, 7 and 11 are skipped.
                if (NetVS.INTERVAL > 0)
                {
                    if (NetVS.INTERVAL == 1)
                    {
                        if (NetVS.L_FRAME % NetVS.INTERVAL2 == NetVS.INTERVAL2 - 1)
                        {
                            send = false;
                        }
                    }
                    else
                    {
                        if (NetVS.L_FRAME % NetVS.INTERVAL != 0)
                        {
                            send = false;
                        }
                    }
                }

                if (send)
                {
                    // The frame number in the message is the frame of slot L_READ, the input being
                    // returned now.
                    Array.Copy(BitConverter.GetBytes(NetVS.L_FRAME), 0, NetVS.SEND, 1, 4);

                    // This sends DELAY + 1 inputs starting at L_READ: the one used now and the
                    // ones queued after it. When every frame is sent, each input goes out in DELAY
                    // + 1 successive messages, so one lost datagram leaves ReceiveVersus no gap.
                    for (uint i = 0; i <= NetVS.DELAY; i++)
                    {
                        Array.Copy(BitConverter.GetBytes(NetVS.LOCAL[(int)((uint)(NetVS.L_READ + (int)i) % (uint)NetVS.LOCAL.Length)]), 0, NetVS.SEND, (int)i * 2 + 5, 2);
                    }

                    // Message length at DELAY 3: 4 inputs of 2 bytes plus the 5 header bytes, 13
                    // in all.
                    UDP.BeginSend(NetVS.SEND, (int)(NetVS.DELAY + 1) * 2 + 5, NetVS.IP_EP, new AsyncCallback(SendPackets), UDP);
                }

                // L_FRAME keeps counting up, while L_READ wraps at the ring length of 64.
                NetVS.L_FRAME++;
                NetVS.L_READ++;
                NetVS.L_READ %= NetVS.LOCAL.Length;
            }
            finally
            {
                Monitor.Exit(NetVS.LOCAL);
            }

            return input;
        }

        private static uint InputFrame;
        private static ushort[] InputHistory;
        /// <summary>
        /// Writes one input to the replay file, and also to InputHistory when send_packet is set.
        /// RunGame calls it for each value in the game's alternating order, so ri-&gt;CURRENT,
        /// flipped on each call, names the player the value belongs to.
        /// </summary>
        private unsafe void RecordInput(ushort input, BinaryWriter bw, _REPLAY_INFO* ri, bool send_packet)
        {
            if (bw != null)
            {
                // A header of 51 selects the raw layout, where every value is written as one
                // ushort in call order. ReadReplay then deals the values out to the players
                // alternately.
                if (ri->P1ID == 51)
                {
                    bw.Write(input);
                }
                else
                {
                    // 65535 marks a player with no pending run yet; OpenReplay starts both players
                    // that way.
                    if (ri->P[ri->CURRENT] == 65535)
                    {
                        ri->P[ri->CURRENT] = input;
                    }
                    else
                    {
                        // RLE counts repeats after the first frame, so a count of 0 means one
                        // frame. If one player sends 5, 5, 5, 6, then value 5 with count 2 is
                        // written when the 6 arrives.
                        if (input == ri->P[ri->CURRENT])
                        {
                            // Because the count is a single byte, a full run of 256 frames is
                            // written out here, and the repeated input starts a new run of one.
                            if (ri->RLE[ri->CURRENT] == 255)
                            {
                                // Bit 11 carries the player. ReadReplay recovers the player with
                                // >> 11 & 1 and the input from bits 0-10.
                                bw.Write((ushort)(ri->P[ri->CURRENT] | ri->CURRENT << 11));
                                bw.Write(ri->RLE[ri->CURRENT]);
                                ri->RLE[ri->CURRENT] = 0;
                            }
                            else
                            {
                                ri->RLE[ri->CURRENT] = (byte)(ri->RLE[ri->CURRENT] + 1);
                            }
                        }
                        else
                        {
                            bw.Write((ushort)(ri->P[ri->CURRENT] | ri->CURRENT << 11));
                            bw.Write(ri->RLE[ri->CURRENT]);
                            ri->P[ri->CURRENT] = input;
                            ri->RLE[ri->CURRENT] = 0;
                        }
                    }
                    ri->CURRENT ^= 1;
                }
            }

            // Both players' values go into InputHistory in call order, so spectators receive the
            // same interleaving the game reads.
            if (send_packet && UDP != null)
            {
                Monitor.Enter(InputHistory);
                try
                {
                    // InputFrame keeps counting past the ring length. Spectacle reads the ring
                    // with the same modulus.
                    InputHistory[(int)(InputFrame % (uint)InputHistory.Length)] = input;
                    InputFrame += 1u;
                }
                finally
                {
                    Monitor.Exit(InputHistory);
                }
            }
        }

        /// <summary>
        /// Sends a datagram to every member row except the local row 0 and the member whose ID
        /// equals received_id, which is the member the datagram came from.
        /// </summary>
        private void PacketSendAllMember(ref byte[] datagram, uint received_id)
        {
            Monitor.Enter(MemberList);
            try
            {
                for (int i = 1; i < MemberList.Count; i++)
                {
                    MainForm.MemberInfo member = MemberList[i];
                    if (received_id != member.ID)
                    {
                        UDP.BeginSend(datagram, datagram.Length, member.IP_EP, new AsyncCallback(SendPackets), UDP);
                    }
                }
            }
            finally
            {
                Monitor.Exit(MemberList);
            }
        }

        /// <summary>
        /// Completes an asynchronous send. A socket closed while the send was pending throws
        /// ObjectDisposedException here, and that exception is ignored.
        /// </summary>
        private static void SendPackets(IAsyncResult asyncResult)
        {
            UdpClient udp = (UdpClient)asyncResult.AsyncState;
            try
            {
                udp.EndSend(asyncResult);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Ends spectating. It stops a watched game, tells the target with message 30 when
        /// send_packet is set, forgets the target, and moves the local state from watching back to
        /// what it was: 3 to free (0), 4 to resting (1).
        /// </summary>
        protected void QuitWatch(bool send_packet)
        {
            if (WaitingWatch > 0u && GameThread != null && GameThread.IsAlive)
            {
                // WaitingWatch is cleared before the pulse, so the woken WatchInput sees 0 and
                // returns false instead of waiting again.
                bool deadlocked = WaitingWatch == 2u;

                WaitingWatch = 0u;

                if (deadlocked)
                {
                    Monitor.Enter(WatchHistory);
                    try
                    {
                        Monitor.Pulse(WatchHistory);
                    }
                    finally
                    {
                        Monitor.Exit(WatchHistory);
                    }
                }
                QuitGame();
            }

            if (WatchTarget != null && UDP != null)
            {
                if (send_packet)
                {
                    // Message 30 carries this player's ID in bytes 1-2; the target uses it to drop
                    // this player from its spectators.
                    byte[] packet = new byte[3] { 30, 0, 0 };
                    Array.Copy(BitConverter.GetBytes(MemberList[0].ID), 0, packet, 1, 2);
                    UDP.BeginSend(packet, packet.Length, WatchTarget, new AsyncCallback(SendPackets), UDP);
                }

                WatchTarget = null;
            }

            switch (MemberList[0].STATE)
            {
                case 3u:
                    ChangeState(0);
                    break;
                case 4u:
                    ChangeState(1);
                    break;
            }

            toolStripMenuItemWatch.Text = "Spectate";
        }

        /// <summary>
        /// Drops the current lobby, telling the others, then asks for a new connection with
        /// StartupForm and opens it with Begin. It does nothing while AfterCloseUDP is set, for
        /// example once closing has begun.
        /// </summary>
        protected void Restart()
        {
            if (!AfterCloseUDP)
            {
                CloseUdp(true);

                // CloseUdp keeps row 0, so this clears it too; Begin then adds a new local row
                // from the settings.
                MemberList.Clear();
                listBoxMember.Items.Clear();
                Text = "MTSP";

                StartupForm SF = new StartupForm();
                SF.ShowDialog(this);
                // Names show again for the new lobby. Begin, or a welcome from a host that hides
                // names, may switch back to the comment-only view.
                ListView = MainForm.LIST_VIEW.LIST_NAME_ONLY;
                Begin();
            }
        }

        private delegate void WriteMessageDelegate(string msg, System.Drawing.Color color);

        /// <summary>
        /// Appends a timestamped line to the log from any thread. Other threads Invoke onto the UI
        /// thread and wait for it. No newline is added, so each msg must end with one.
        /// </summary>
        protected void WriteMessage(string msg, System.Drawing.Color color)
        {
            if (richTextBoxLog.InvokeRequired)
            {
                richTextBoxLog.Invoke(new MainForm.WriteMessageDelegate(WriteMessage), msg, color);
            }
            else
            {
                Monitor.Enter(ChatHistory);
                try
                {
                    try
                    {
                        richTextBoxLog.SelectionStart = richTextBoxLog.TextLength;
                        richTextBoxLog.SelectionColor = TalkMessageColor;
                        // The timestamp is written in TalkMessageColor first, then the colour
                        // switches for msg.
                        richTextBoxLog.AppendText(DateTime.Now.ToString("[HH:mm:ss] "));
                        richTextBoxLog.SelectionColor = color;
                        richTextBoxLog.AppendText(msg);
                        richTextBoxLog.SelectionStart = richTextBoxLog.TextLength;
                        richTextBoxLog.ScrollToCaret();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (Exception ex)
                    {
                        // ObjectDisposedException, as when the log is gone during closing, is
                        // dropped. Other errors go to Module1.WriteErrorLog with the tag
                        // RichTextBox.
                        Module1.WriteErrorLog(ex.ToString(), "RichTextBox");
                    }
                }
                finally
                {
                    Monitor.Exit(ChatHistory);
                }
            }
        }

        /// <summary>
        /// Prints the commands that RunCommand knows. A new command needs a case there and a line
        /// here.
        /// </summary>
        protected void WriteCommandList()
        {
            WriteMessage("Command List: \n" + 
            "/help - List of chat commands. \n" +
            "/clear - Clear chat scrollback. \n" +
            "/log - Save current log (RTF format). \n" +
            "/debug - Toggle debug mode. \n" +
            "/vs - Challenge a random opponent. \n" +
            "/game - Launch the game executable. \n" +
            "/replay - View a saved replay. \n" +
            "/quit - Exit the game. \n" +
            "/restart - Start a new connection. \n" +
            "/rest - Toggle resting state. (When resting, you cannot be challenged by other players)\n" +
            "/list - Toggle user list display style. \n" +
            "/leave - Leave free play. \n" +
            "/exit - Exit MTSP. \n", SystemMessageColor);
        }

        /// <summary>
        /// Adds the row for one member as ListView shows it; call it in step with adding to
        /// MemberList. A row shows ◆ when the member has no comment and for every member in the
        /// comment-only view.
        /// </summary>
        protected void AddListView(ref MemberInfo info)
        {
            switch (ListView)
            {
                case MainForm.LIST_VIEW.LIST_NAME_ONLY:
                    listBoxMember.Items.Add(info.NAME);
                    break;
                case MainForm.LIST_VIEW.LIST_COMMENT_FIRST:
                    if (info.COMMENT.Length > 0)
                    {
                        listBoxMember.Items.Add(info.COMMENT);
                    }
                    else
                    {
                        listBoxMember.Items.Add("◆");
                    }
                    break;
                case MainForm.LIST_VIEW.LIST_COMMENT_ONLY:
                    listBoxMember.Items.Add("◆");
                    break;
            }
        }

        /// <summary>
        /// Rewrites every row from MemberList by index, and auto_change toggles between the names
        /// view and the comments-first view. In the comment-only view the method returns before
        /// changing anything, so hidden names can't be shown.
        /// </summary>
        protected void ChangeListView(bool auto_change)
        {
            listBoxMember.SelectedIndex = -1;

            if (ListView == MainForm.LIST_VIEW.LIST_COMMENT_ONLY)
            {
                return;
            }

            if (auto_change)
            {
                switch (ListView)
                {
                    case MainForm.LIST_VIEW.LIST_NAME_ONLY:
                        ListView = MainForm.LIST_VIEW.LIST_COMMENT_FIRST;
                        break;
                    case MainForm.LIST_VIEW.LIST_COMMENT_FIRST:
                        ListView = MainForm.LIST_VIEW.LIST_NAME_ONLY;
                        break;
                }
            }

            Monitor.Enter(MemberList);
            try
            {
                for (int i = 0; i < listBoxMember.Items.Count; i++)
                {
                    switch (ListView)
                    {
                        case MainForm.LIST_VIEW.LIST_NAME_ONLY:
                            listBoxMember.Items[i] = MemberList[i].NAME;
                            break;
                        case MainForm.LIST_VIEW.LIST_COMMENT_FIRST:
                            if (MemberList[i].COMMENT.Length > 0)
                            {
                                listBoxMember.Items[i] = MemberList[i].COMMENT;
                            }
                            else
                            {
                                listBoxMember.Items[i] = "◆";
                            }
                            break;
                        case MainForm.LIST_VIEW.LIST_COMMENT_ONLY:
                            listBoxMember.Items[i] = "◆";
                            break;
                    }
                }
            }
            finally
            {
                Monitor.Exit(MemberList);
            }
        }

        /// <summary>
        /// Owner-draws one row: the background by the member's state, the text in its TYPE colour,
        /// then the focus box.
        /// </summary>
        private void listBoxMember_DrawItem(object sender, DrawItemEventArgs e)
        {
            System.Drawing.Brush brush;

            // The list raises DrawItem with index -1 when it has no rows.
            if (e.Index == -1)
            {
                return;
            }

            try
            {
                // Row e.Index is read from MemberList. A row with no member there throws
                // ArgumentOutOfRangeException, is caught below, and is left undrawn.
                brush = new System.Drawing.SolidBrush(NameColor[MemberList[e.Index].TYPE]);
                switch (MemberList[e.Index].STATE)
                {
                    // Only rows in state 0 or an unknown state show the selection highlight, since
                    // DrawBackground paints it; the coloured states fill over it.
                    default:
                        e.DrawBackground();
                        break;
                    case 1u:
                        using (System.Drawing.Brush fill = new System.Drawing.SolidBrush(StateRectColor[0]))
                        {
                            e.Graphics.FillRectangle(fill, e.Bounds);
                        }
                        break;
                    case 2u:
                        using (System.Drawing.Brush fill = new System.Drawing.SolidBrush(StateRectColor[1]))
                        {
                            e.Graphics.FillRectangle(fill, e.Bounds);
                        }
                        break;
                    case 3u:
                    case 4u:
                        using (System.Drawing.Brush fill = new System.Drawing.SolidBrush(StateRectColor[2]))
                        {
                            e.Graphics.FillRectangle(fill, e.Bounds);
                        }
                        break;
                }
                e.Graphics.DrawString(listBoxMember.Items[e.Index].ToString(), e.Font, brush, e.Bounds);
                brush.Dispose();
                e.DrawFocusRectangle();
            }
            catch (ArgumentOutOfRangeException)
            {
            }
        }


        private void toolStripMenuItemSetting_Click(object sender, EventArgs e)
        {
            if (Option == null || Option.IsDisposed)
            {
                Option = new OptionForm();
                Option.Show(this);
                return;
            }
            Option.Activate();
        }

        private void toolStripMenuItemViewCommand_Click(object sender, EventArgs e)
        {
            WriteCommandList();
        }

        private void toolStripMenuItemChangeList_Click(object sender, EventArgs e)
        {
            ChangeListView(true);
        }

        private void toolStripMenuItemVersion_Click(object sender, EventArgs e)
        {
            WriteMessage("MT Special Edition (Eng ver. 1.03) \n", SystemMessageColor);
            WriteMessage("English version translated and re-compiled by Kaede Sample\n", SystemMessageColor);
        }

        private void toolStripMenuItemExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Clearing the path makes StartGame open the file dialog, so a file dropped earlier isn't
        /// played again.
        /// </summary>
        private void toolStripMenuItemReplay_Click(object sender, EventArgs e)
        {
            ReplayFilePath = string.Empty;
            StartGame(3u);
        }

        /// <summary>
        /// 0 means Auto: for the next challenge, Versus measures the delay with four pings.
        /// </summary>
        private void toolStripMenuItemDelayAuto_Click(object sender, EventArgs e)
        {
            ResetDelay(0u);
        }

        private void toolStripMenuItemDelay2_Click(object sender, EventArgs e)
        {
            ResetDelay(2u);
        }

        private void toolStripMenuItemDelay3_Click(object sender, EventArgs e)
        {
            ResetDelay(3u);
        }

        private void toolStripMenuItemDelay4_Click(object sender, EventArgs e)
        {
            ResetDelay(4u);
        }

        private void toolStripMenuItemDelay5_Click(object sender, EventArgs e)
        {
            ResetDelay(5u);
        }

        private void toolStripMenuItemDelay6_Click(object sender, EventArgs e)
        {
            ResetDelay(6u);
        }

        private void toolStripMenuItemDelay7_Click(object sender, EventArgs e)
        {
            ResetDelay(7u);
        }

        private void toolStripMenuItemDelay8_Click(object sender, EventArgs e)
        {
            ResetDelay(8u);
        }

        private void toolStripMenuItemDelay9_Click(object sender, EventArgs e)
        {
            ResetDelay(9u);
        }

        private void toolStripMenuItemDelay10_Click(object sender, EventArgs e)
        {
            ResetDelay(10u);
        }

        private void toolStripMenuItemDelay11_Click(object sender, EventArgs e)
        {
            ResetDelay(11u);
        }

        private void toolStripMenuItemDelay12_Click(object sender, EventArgs e)
        {
            ResetDelay(12u);
        }

        private void toolStripMenuItemDelay13_Click(object sender, EventArgs e)
        {
            ResetDelay(13u);
        }

        private void toolStripMenuItemDelay14_Click(object sender, EventArgs e)
        {
            ResetDelay(14u);
        }

        private void toolStripMenuItemDelay15_Click(object sender, EventArgs e)
        {
            ResetDelay(15u);
        }

        private void toolStripMenuItemDelay16_Click(object sender, EventArgs e)
        {
            ResetDelay(16u);
        }

        private void toolStripMenuItemDelay17_Click(object sender, EventArgs e)
        {
            ResetDelay(17u);
        }

        private void toolStripMenuItemDelay18_Click(object sender, EventArgs e)
        {
            ResetDelay(18u);
        }

        private void toolStripMenuItemDelay19_Click(object sender, EventArgs e)
        {
            ResetDelay(19u);
        }

        private void toolStripMenuItemDelay20_Click(object sender, EventArgs e)
        {
            ResetDelay(20u);
        }

        private void contextMenuItemCopy_Click(object sender, EventArgs e)
        {
            richTextBoxLog.Copy();
        }

        /// <summary>
        /// Only absolute http and https links are opened with Process.Start; any other link text is
        /// ignored.
        /// </summary>
        private void richTextBoxLog_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            Uri uri;
            if (Uri.TryCreate(e.LinkText, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                Process.Start(e.LinkText);
            }
        }

        /// <summary>
        /// When free (0) or resting (1), the click starts spectating the selected member: the state
        /// becomes 3 or 4 and message 27 with this player's ID is sent. In any other state the same
        /// click stops spectating.
        /// </summary>
        private void toolStripMenuItemWatch_Click(object sender, EventArgs e)
        {
            if (listBoxMember.SelectedIndex == -1)
            {
                return;
            }

            uint state = MemberList[0].STATE;
            byte[] packet = new byte[3];
            if (state == 0 || state == 1)
            {
                if (state == 0)
                {
                    ChangeState(3);
                }
                if (state == 1)
                {
                    ChangeState(4);
                }

                WatchTarget = MemberList[listBoxMember.SelectedIndex].IP_EP;
                TargetID = MemberList[listBoxMember.SelectedIndex].ID;
                // WatchFrame restarts at 0, so ReceiveWatch keeps entries in order from index 0.
                WatchFrame = 0u;

                packet[0] = 27;
                Array.Copy(BitConverter.GetBytes(MemberList[0].ID), 0, packet, 1, 2);
                UDP.BeginSend(packet, packet.Length, WatchTarget, new AsyncCallback(SendPackets), UDP);

                toolStripMenuItemWatch.Text = "Stop spectating";
            }
            else
            {
                QuitWatch(true);
            }
        }

        /// <summary>
        /// Sends message 0, a single zero byte, to the selected member. Receive there answers with
        /// 1, and ReceiveLobby here times that reply against Ping.
        /// </summary>
        private void toolStripMenuItemPing_Click(object sender, EventArgs e)
        {
            if (listBoxMember.SelectedIndex == -1)
            {
                return;
            }

            Ping = Module1.timeGetTime();
            UDP.BeginSend(new byte[1], 1, MemberList[listBoxMember.SelectedIndex].IP_EP, new AsyncCallback(SendPackets), UDP);
        }

        /// <summary>
        /// Challenge is offered when both the selected member and this player are free, or in the
        /// comment-only view, where the click picks a free member at random anyway. On the player's
        /// own row, Ping is off and Spectate is on only while spectating, where it stops watching.
        /// </summary>
        private void contextMenuStripMember_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (listBoxMember.SelectedIndex == -1)
            {
                toolStripMenuItemVS.Enabled = false;
                toolStripMenuItemWatch.Enabled = false;
                toolStripMenuItemPing.Enabled = false;
                return;
            }

            uint state = MemberList[listBoxMember.SelectedIndex].STATE;
            toolStripMenuItemVS.Enabled = false;
            toolStripMenuItemWatch.Enabled = true;
            toolStripMenuItemPing.Enabled = true;

            if ((state == 0 && MemberList[0].STATE == 0u) || ListView == MainForm.LIST_VIEW.LIST_COMMENT_ONLY)
            {
                toolStripMenuItemVS.Enabled = true;
            }

            if (listBoxMember.SelectedIndex == 0)
            {
                switch (state)
                {
                    case 3:
                    case 4:
                        break;
                    default:
                        toolStripMenuItemWatch.Enabled = false;
                        break;
                }
                toolStripMenuItemPing.Enabled = false;
            }
        }

        /// <summary>
        /// Allows a drop only when the first file ends in .mtr, or is an .exe whose FileDescription
        /// equals one of the two texts checked. Every other file gets no drop effect, so
        /// MainForm_DragDrop sees only these two kinds.
        /// </summary>
        private void MainForm_DragEnter(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.None;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop, false);
                string extension = Path.GetExtension(files[0]).ToLower();

                if (extension == ".mtr")
                {
                    e.Effect = DragDropEffects.All;
                }
                if (extension == ".exe")
                {
                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(files[0]);
                    if (fileVersionInfo.FileDescription == "２Ｄ格闘ツクール2nd." || fileVersionInfo.FileDescription == "２Ｄ格闘ツクール９５")
                    {
                        e.Effect = DragDropEffects.All;
                    }
                }
            }
        }

        internal static bool HideNames;
        private static bool DebugMode;
        private static uint DelaySetting;
        private static IPEndPoint HostEP;
        private static Process GameProcess;
        private static bool WatchEnded;

        /// <summary>
        /// Sets the colours, the shared lists and the two 131072-entry rings before Shown runs
        /// Restart. Settings.Load reads the stored name, comment, address, port and game path used
        /// later.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            TalkMessageColor = Color.Black;
            SystemMessageColor = Color.Green;
            ErrorMessageColor = Color.Red;
            DebugMessageColor = Color.Gray;
            NameColor = new Color[] { Color.Blue, Color.Black };
            StateRectColor = new Color[] { Color.LightGray, Color.LightPink, Color.LightSkyBlue };

            ChatHistory = new System.Collections.Generic.List<string>();
            MemberList = new System.Collections.Generic.List<MainForm.MemberInfo>();
            SpectatorList = new System.Collections.Generic.List<SpectatorInfo>();
            // About 18 minutes of both players' inputs at 60 frames a second.
            InputHistory = new ushort[1 << 17];
            WatchHistory = new ushort[1 << 17];
            // AllowWatch starts from the menu item's designer state, which is checked.
            AllowWatch = toolStripMenuItemAllowSpectator.Checked;
            Settings.Load();
        }

        /// <summary>
        /// The first connection is asked for once the form is visible, so StartupForm opens over
        /// the main window.
        /// </summary>
        private void MainForm_Shown(object sender, EventArgs e)
        {
            Restart();
        }

        /// <summary>
        /// These flags stop Restart and receiving while the form closes; FormClosed then shuts down
        /// the game and the socket.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            IsFormClosing = true;
            AfterCloseUDP = true;
        }

        /// <summary>
        /// The order matters: spectating ends and the target is told, the game is killed, then the
        /// members get the leave message and the socket closes.
        /// </summary>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            QuitWatch(true);
            QuitGame();
            CloseUdp(true);
        }

        /// <summary>
        /// DragEnter lets through only .mtr files and game executables, so any file that isn't a
        /// replay is the game executable and is stored in Settings.
        /// </summary>
        private void MainForm_DragDrop(object sender, DragEventArgs e)
        {
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop, false);

            if (Path.GetExtension(files[0]).ToLower() == ".mtr")
            {
                ReplayFilePath = files[0];
                StartGame(3u);
                return;
            }
            Settings.Game = files[0];
            Settings.Save();
            WriteMessage("Game executable set: " + files[0] + "\n", SystemMessageColor);
        }

        private void textBoxInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
            {
                // ChatHistoryNumber runs from 0 to ChatHistory.Count, the empty line after the last.
                ChatHistoryNumber = Math.Max(0, Math.Min(ChatHistory.Count, ChatHistoryNumber + (e.KeyCode == Keys.Up ? -1 : 1)));
                // With three lines and ChatHistoryNumber at 3, Up shows the third line (index 2).
                // Down from 3 stays on the empty line.
                textBoxInput.Text = ChatHistoryNumber < ChatHistory.Count ? ChatHistory[ChatHistoryNumber] : string.Empty;
                textBoxInput.SelectionStart = textBoxInput.TextLength;
                e.Handled = true;
                return;
            }
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }

            // SuppressKeyPress keeps the Enter key from reaching the TextBox.
            e.SuppressKeyPress = true;
            string text = textBoxInput.Text;
            textBoxInput.Clear();
            if (text.Trim().Length == 0)
            {
                return;
            }
            ChatHistory.Add(text);
            // After sending, the history position moves past the last line, which is the empty
            // input.
            ChatHistoryNumber = ChatHistory.Count;

            // Commands are trimmed and lower-cased and must match a case exactly, so any text
            // after a command makes it unknown.
            if (text.StartsWith("/"))
            {
                RunCommand(text.Trim().ToLower());
                return;
            }

            WriteMessage(MemberList[0].NAME + ": " + text + "\n", TalkMessageColor);
            // Message 5 holds the sender's ID, then the text as a length-prefixed string. A member
            // sends it to the host, which shows it and relays it; the host sends it to every
            // member.
            SendLobby(Packet(5, w => { w.Write(MemberList[0].ID); w.Write(text); }));
        }

        private void RunCommand(string command)
        {
            switch (command)
            {
                case "/help":
                    WriteCommandList();
                    break;
                case "/clear":
                    richTextBoxLog.Clear();
                    break;
                case "/log":
                    toolStripMenuItemSaveLog_Click(this, EventArgs.Empty);
                    break;
                case "/debug":
                    DebugMode = !DebugMode;
                    WriteMessage(DebugMode ? "Debug mode on.\n" : "Debug mode off.\n", SystemMessageColor);
                    break;
                case "/vs":
                    Challenge(-1);
                    break;
                case "/game":
                    StartGame(0u);
                    break;
                case "/replay":
                    toolStripMenuItemReplay_Click(this, EventArgs.Empty);
                    break;
                case "/quit":
                    // /quit reports that no game is running but still calls QuitGame, which then
                    // returns at once.
                    if (GameThread == null || !GameThread.IsAlive)
                    {
                        WriteMessage("No game is running.\n", ErrorMessageColor);
                    }
                    QuitGame();
                    break;
                case "/restart":
                    Restart();
                    break;
                case "/rest":
                    if (MemberList[0].STATE > 1u)
                    {
                        WriteMessage("You can't rest in a match or while spectating.\n", ErrorMessageColor);
                        break;
                    }
                    // XOR 1 swaps free (0) and resting (1); states above 1 were refused just
                    // before.
                    ChangeState((byte)(MemberList[0].STATE ^ 1u));
                    WriteMessage(MemberList[0].STATE == 1u ? "Resting.\n" : "Free to be challenged.\n", SystemMessageColor);
                    break;
                case "/list":
                    ChangeListView(true);
                    break;
                case "/leave":
                    // After /leave, UDP is null, so chat, challenges and state changes are not
                    // sent until /restart opens a new connection.
                    CloseUdp(true);
                    WriteMessage("You left the lobby.\n", SystemMessageColor);
                    break;
                case "/exit":
                    Close();
                    break;
                default:
                    WriteMessage("Unknown command: " + command + "\n", ErrorMessageColor);
                    break;
            }
        }

        private void toolStripMenuItemSaveLog_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "Rich Text Format (*.rtf)|*.rtf";
                // The default file name comes from the current time, in the pattern
                // yyyyMMdd_HHmmss.rtf.
                dialog.FileName = DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".rtf";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    richTextBoxLog.SaveFile(dialog.FileName, RichTextBoxStreamType.RichText);
                }
            }
        }

        /// <summary>
        /// Stores the delay used by the next challenge and checks the one menu item whose Text
        /// matches: "Auto" for 0, otherwise the number.
        /// </summary>
        private void ResetDelay(uint delay)
        {
            DelaySetting = delay;
            foreach (ToolStripItem item in toolStripMenuItemDelay.DropDownItems)
            {
                ToolStripMenuItem menuItem = item as ToolStripMenuItem;
                if (menuItem != null)
                {
                    menuItem.Checked = menuItem.Text == (delay == 0u ? "Auto" : delay.ToString());
                }
            }
        }

        private void toolStripMenuItemRecordReplay_Click(object sender, EventArgs e)
        {
            toolStripMenuItemRecordReplay.Checked = !toolStripMenuItemRecordReplay.Checked;
        }

        private void toolStripMenuItemAfterRest_Click(object sender, EventArgs e)
        {
            toolStripMenuItemAfterRest.Checked = !toolStripMenuItemAfterRest.Checked;
        }

        /// <summary>
        /// Turning spectators off sends message 15 to each spectator and drops the list. RunGame
        /// passes AllowWatch on every frame, so a running match also stops filling InputHistory.
        /// </summary>
        private void toolStripMenuItemAllowSpectator_Click(object sender, EventArgs e)
        {
            toolStripMenuItemAllowSpectator.Checked = !toolStripMenuItemAllowSpectator.Checked;
            AllowWatch = toolStripMenuItemAllowSpectator.Checked;
            if (!AllowWatch)
            {
                Monitor.Enter(SpectatorList);
                try
                {
                    foreach (SpectatorInfo spectator in SpectatorList)
                    {
                        Send(new byte[] { 15 }, spectator.IP_EP);
                    }
                    SpectatorList.Clear();
                }
                finally
                {
                    Monitor.Exit(SpectatorList);
                }
            }
        }

        private void listBoxMember_MouseMove(object sender, MouseEventArgs e)
        {
            int i = listBoxMember.IndexFromPoint(e.Location);
            string tip = string.Empty;

            // The tip shows what the row doesn't: the name in the comments view, else the comment.
            if (i >= 0 && i < MemberList.Count)
            {
                tip = ListView == MainForm.LIST_VIEW.LIST_COMMENT_FIRST ? MemberList[i].NAME : MemberList[i].COMMENT;
            }
            if (toolTipMember.GetToolTip(listBoxMember) != tip)
            {
                toolTipMember.SetToolTip(listBoxMember, tip);
            }
        }

        /// <summary>
        /// A double click selects the row under the pointer and challenges that member, as the menu
        /// item does.
        /// </summary>
        private void listBoxMember_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            int i = listBoxMember.IndexFromPoint(e.Location);
            if (i >= 0)
            {
                listBoxMember.SelectedIndex = i;
                toolStripMenuItemVS_Click(sender, e);
            }
        }

        private void toolStripMenuItemVS_Click(object sender, EventArgs e)
        {
            if (listBoxMember.SelectedIndex == -1)
            {
                return;
            }
            // In the hidden-names view, and on the player's own row, a random free member is chosen.
            if (ListView == MainForm.LIST_VIEW.LIST_COMMENT_ONLY || listBoxMember.SelectedIndex == 0)
            {
                Challenge(-1);
            }
            else
            {
                Challenge(listBoxMember.SelectedIndex);
            }
        }

        /// <summary>
        /// Puts the local player in MemberList[0] and, unless offline, opens UDP (the host on its
        /// port, a member on any free port), starts receiving and, as a member, sends the join.
        /// </summary>
        private void Begin()
        {
            // The local row takes its name and comment from Settings and gets TYPE 0 as host or
            // offline player, or 1 as a joining member.
            MainForm.MemberInfo self = new MainForm.MemberInfo();
            self.NAME = Settings.Name;
            self.COMMENT = Settings.Comment;
            self.TYPE = (byte)(ServerMode == MainForm.SERVER_MODE.CLIENT ? 1 : 0);
            // Only a host turns on hidden names itself; members learn of it from the welcome.
            if (ServerMode == MainForm.SERVER_MODE.SERVER && HideNames)
            {
                ListView = MainForm.LIST_VIEW.LIST_COMMENT_ONLY;
            }
            MemberList.Add(self);
            AddListView(ref self);

            if (ServerMode == MainForm.SERVER_MODE.OFFLINE)
            {
                WriteMessage("Offline: no lobby. The game and replays still work.\n", SystemMessageColor);
                return;
            }

            try
            {
                if (ServerMode == MainForm.SERVER_MODE.CLIENT)
                {
                    // The host address is the first IPv4 address the name resolves to. Any failure
                    // in resolving or opening the socket is reported and leaves UDP null, so the
                    // player stays offline.
                    HostEP = new IPEndPoint(Array.Find(Dns.GetHostAddresses(Settings.Address), a => a.AddressFamily == AddressFamily.InterNetwork), Settings.Port);
                }
                UDP = new UdpClient(ServerMode == MainForm.SERVER_MODE.SERVER ? Settings.Port : 0);
            }
            catch (Exception ex)
            {
                WriteMessage("Can't open the connection: " + ex.Message + "\n", ErrorMessageColor);
                return;
            }
            // This flag is cleared before the first receive, since ReceivePackets drops everything
            // while it is set.
            AfterCloseUDP = false;
            UDP.BeginReceive(new AsyncCallback(ReceivePackets), UDP);

            if (ServerMode == MainForm.SERVER_MODE.SERVER)
            {
                IDCounter = 0;
                ServerName = HideNames ? "◆" : Settings.Name;
                Text = "MTSP - " + ServerName;
                WriteMessage("Hosting a lobby on port " + Settings.Port + ".\n", SystemMessageColor);
                return;
            }

            // Message 2, the join, holds the name and the comment, each as a length-prefixed
            // string.
            Send(Packet(2, w => { w.Write(self.NAME); w.Write(self.COMMENT); }), HostEP);
            WriteMessage("Joining " + HostEP + "...\n", SystemMessageColor);
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            // The timer compares against this socket, so a timer left from an earlier Begin can't
            // close a later connection. If ServerName is still null after 5 seconds, no welcome
            // came.
            UdpClient udp = UDP;
            timer.Interval = 5000;
            timer.Tick += delegate
            {
                timer.Dispose();
                if (UDP == udp && ServerName == null)
                {
                    WriteMessage("The host didn't answer. You are offline.\n", ErrorMessageColor);
                    CloseUdp(false);
                }
            };
            timer.Start();
        }

        /// <summary>
        /// With send_packet true, tells the others that this member leaves, then closes the socket
        /// and keeps only the local row.
        /// </summary>
        private void CloseUdp(bool send_packet)
        {
            if (UDP == null)
            {
                return;
            }
            if (send_packet)
            {
                // Sent at once, as a pending send would be dropped with the socket: the host tells
                // every member, a member tells the host (ID 0).
                byte[] leave = Packet(7, w => w.Write(MemberList[0].ID));
                for (int i = 1; i < MemberList.Count; i++)
                {
                    if (ServerMode == MainForm.SERVER_MODE.SERVER || MemberList[i].ID == 0)
                    {
                        UDP.Send(leave, leave.Length, MemberList[i].IP_EP);
                    }
                }
            }

            // AfterCloseUDP is true while the socket closes, so a receive callback ending now
            // doesn't re-arm. Afterwards it falls back to false unless the form is closing.
            AfterCloseUDP = true;
            UDP.Close();
            UDP = null;
            AfterCloseUDP = IsFormClosing;
            ServerName = null;
            Text = "MTSP";

            Monitor.Enter(SpectatorList);
            try
            {
                SpectatorList.Clear();
            }
            finally
            {
                Monitor.Exit(SpectatorList);
            }
            Monitor.Enter(MemberList);
            try
            {
                // Rows from 1 up are removed from both lists together, leaving row 0, the local
                // player.
                while (MemberList.Count > 1)
                {
                    MemberList.RemoveAt(1);
                    listBoxMember.Items.RemoveAt(1);
                }
            }
            finally
            {
                Monitor.Exit(MemberList);
            }
        }

        private delegate void ChangeStateDelegate(byte state);

        /// <summary>
        /// Sets the local player's state, redraws its row and tells the others.
        /// </summary>
        protected void ChangeState(byte state)
        {
            if (InvokeRequired)
            {
                Invoke(new MainForm.ChangeStateDelegate(ChangeState), state);
                return;
            }
            // The local row is set directly. The others apply the new state when message 6 arrives
            // with this player's ID.
            MemberList[0].STATE = state;
            listBoxMember.Invalidate();
            SendLobby(Packet(6, w => { w.Write(MemberList[0].ID); w.Write(state); }));
        }

        /// <summary>
        /// Builds a message: the number byte, then whatever write puts. BinaryWriter writes numbers
        /// little-endian and strings as UTF-8 with a length prefix, the layout that ReceiveLobby's
        /// BinaryReader reads back.
        /// </summary>
        private static byte[] Packet(byte number, Action<BinaryWriter> write)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(stream))
            {
                bw.Write(number);
                write(bw);
                bw.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// UDP is read once, so if another thread closes the socket between the check and the send,
        /// the send can only throw ObjectDisposedException, which is dropped.
        /// </summary>
        private static void Send(byte[] datagram, IPEndPoint ep)
        {
            UdpClient udp = UDP;
            if (udp == null)
            {
                return;
            }
            try
            {
                udp.BeginSend(datagram, datagram.Length, ep, new AsyncCallback(SendPackets), udp);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// A lobby message goes from a member to the host, and from the host to every member.
        /// </summary>
        private void SendLobby(byte[] datagram)
        {
            if (UDP == null)
            {
                return;
            }
            if (ServerMode == MainForm.SERVER_MODE.SERVER)
            {
                // The host passes its own ID, so every member receives the message.
                PacketSendAllMember(ref datagram, MemberList[0].ID);
            }
            else
            {
                Send(datagram, HostEP);
            }
        }

        /// <summary>
        /// The field order must match ReadMember: ID, name, comment, TYPE, state as one byte,
        /// address as text, port as an int.
        /// </summary>
        private static void WriteMember(BinaryWriter bw, MainForm.MemberInfo member)
        {
            bw.Write(member.ID);
            bw.Write(member.NAME);
            bw.Write(member.COMMENT);
            bw.Write(member.TYPE);
            bw.Write((byte)member.STATE);
            // The host's own entry has no endpoint: the receiver takes the one it heard from.
            bw.Write(member.IP_EP == null ? string.Empty : member.IP_EP.Address.ToString());
            bw.Write(member.IP_EP == null ? 0 : member.IP_EP.Port);
        }

        private static MainForm.MemberInfo ReadMember(BinaryReader br, IPEndPoint remote)
        {
            MainForm.MemberInfo member = new MainForm.MemberInfo();
            member.ID = br.ReadUInt16();
            member.NAME = br.ReadString();
            member.COMMENT = br.ReadString();
            member.TYPE = br.ReadByte();
            member.STATE = br.ReadByte();
            string address = br.ReadString();
            int port = br.ReadInt32();
            member.IP_EP = address.Length == 0 ? remote : new IPEndPoint(IPAddress.Parse(address), port);
            return member;
        }

        /// <summary>
        /// Adds to both lists under the MemberList lock, so row i stays member i.
        /// </summary>
        private void AddMember(MainForm.MemberInfo member)
        {
            Monitor.Enter(MemberList);
            try
            {
                MemberList.Add(member);
                AddListView(ref member);
            }
            finally
            {
                Monitor.Exit(MemberList);
            }
        }

        /// <summary>The row of the member with this ID (the local row 0 aside), or -1.</summary>
        private static int FindMember(uint id)
        {
            return MemberList.FindIndex(1, m => m.ID == id);
        }

        /// <summary>
        /// Finds a member by sender endpoint, for messages that carry no ID. Rows without an
        /// endpoint never match.
        /// </summary>
        private static int FindMember(IPEndPoint ep)
        {
            return MemberList.FindIndex(1, m => ep.Equals(m.IP_EP));
        }

        // Wire messages: byte 0 is the message number; numbers little-endian, text UTF-8.
        //  0 ping, answered at once by 1 pong (one byte each)
        //  2 join: name, comment (a member to the host)
        //  3 welcome: the member's ID, the lobby's name, whether names are hidden, the member
        //    count, then the members (the host to a new member)
        //  4 member joined: the member (the host to the others)
        //  5 chat: sender's ID, text
        //  6 state: member's ID, state
        //  7 leave: member's ID
        //  8 challenge: challenger's ID; 9 answer: 1 accepts, 0 refuses
        // 10 delay ping, 11 delay pong: sequence; 12 match start: DELAY
        // 13 match input: L_FRAME, then DELAY + 1 inputs (LocalInput); 14 match end
        // 15 spectating refused or ended by the player
        // 16 match for spectators: P1ID, P2ID, whether the match has ended, first frame, count,
        //    then that many InputHistory entries
        // 17 spectator's acknowledgement: its ID, the entries it holds
        // 27 spectate request: sender's ID; 30 stop spectating: sender's ID
        private void ReceivePackets(IAsyncResult asyncResult)
        {
            UdpClient udp = (UdpClient)asyncResult.AsyncState;
            IPEndPoint remote = null;
            byte[] data = null;

            try
            {
                // A SocketException leaves data null, and the receive below is still re-armed.
                data = udp.EndReceive(asyncResult, ref remote);
            }
            catch (ObjectDisposedException)
            {
                // ObjectDisposedException means the socket has closed, and the loop ends here
                // without re-arming.
                return;
            }
            catch (SocketException)
            {
            }
            // A callback for a socket that is closing or already replaced ends the loop for that
            // socket.
            if (AfterCloseUDP || udp != UDP)
            {
                return;
            }

            try
            {
                if (data != null && data.Length > 0)
                {
                    // Receive runs before the next BeginReceive, so datagrams from this socket are
                    // handled one at a time, in order.
                    Receive(data, remote);
                }
                udp.BeginReceive(new AsyncCallback(ReceivePackets), udp);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                // Any other error is logged with the tag Receive, and receiving goes on.
                Module1.WriteErrorLog(ex.ToString(), "Receive");
                udp.BeginReceive(new AsyncCallback(ReceivePackets), udp);
            }
        }

        /// <summary>
        /// Ping, match and spectating data are handled on the receiving thread; the rest change the
        /// list or the forms and go to the UI thread.
        /// </summary>
        private void Receive(byte[] data, IPEndPoint remote)
        {
            switch (data[0])
            {
                case 0:
                    // Ping (0) and delay ping (10) are answered on this thread, so the reply
                    // doesn't wait behind work on the UI thread. The answer to 10 echoes the
                    // sequence byte.
                    Send(new byte[] { 1 }, remote);
                    return;
                case 10:
                    Send(new byte[] { 11, data[1] }, remote);
                    return;
                case 11:
                case 13:
                case 14:
                    ReceiveVersus(data, remote);
                    return;
                case 16:
                    ReceiveWatch(data, remote);
                    return;
                case 17:
                    Monitor.Enter(SpectatorList);
                    try
                    {
                        // Bytes 1-2 hold the spectator's ID and bytes 3-6 how many entries it
                        // holds. Math.Max keeps a late, older acknowledgement from moving FRAME
                        // back.
                        SpectatorInfo spectator = SpectatorList.Find(s => s.ID == BitConverter.ToUInt16(data, 1));
                        if (spectator != null)
                        {
                            spectator.FRAME = Math.Max(spectator.FRAME, BitConverter.ToUInt32(data, 3));
                        }
                    }
                    finally
                    {
                        Monitor.Exit(SpectatorList);
                    }
                    return;
            }
            // BeginInvoke doesn't wait, so receiving goes on while the UI thread handles the
            // message.
            BeginInvoke(new Action(() => ReceiveLobby(data, remote)));
        }

        private void ReceiveLobby(byte[] data, IPEndPoint remote)
        {
            // The reader starts after the message number byte.
            BinaryReader br = new BinaryReader(new MemoryStream(data, 1, data.Length - 1));
            MainForm.MemberInfo member;
            ushort id;
            int i;

            if (DebugMode)
            {
                WriteMessage("Received message " + data[0] + " (" + data.Length + " bytes) from " + remote + "\n", DebugMessageColor);
            }

            switch (data[0])
            {
                case 1:
                    i = FindMember(remote);
                    // FindMember returns -1 or a row from 1 up, so i > 0 means a listed member;
                    // replies from anyone else are dropped.
                    if (i > 0)
                    {
                        WriteMessage("Ping " + MemberList[i].NAME + ": " + (Module1.timeGetTime() - Ping) + " ms\n", SystemMessageColor);
                    }
                    break;
                case 2:
                    // Only a host takes joins, and a join from an endpoint already in the list is
                    // ignored, so a repeated join adds no second row.
                    if (ServerMode != MainForm.SERVER_MODE.SERVER || FindMember(remote) > 0)
                    {
                        break;
                    }
                    member = new MainForm.MemberInfo();
                    member.ID = ++IDCounter;
                    member.NAME = br.ReadString();
                    member.COMMENT = br.ReadString();
                    member.TYPE = 1;
                    member.IP_EP = remote;
                    // The welcome lists MemberList as it is before the new member is added: first
                    // the host's row 0 with no endpoint, which the receiver replaces with the
                    // address it heard from, then every other member.
                    Send(Packet(3, w =>
                    {
                        w.Write(member.ID);
                        w.Write(ServerName);
                        w.Write(ListView == MainForm.LIST_VIEW.LIST_COMMENT_ONLY);
                        w.Write(MemberList.Count);
                        MemberList.ForEach(m => WriteMember(w, m));
                    }), remote);
                    byte[] joined = Packet(4, w => WriteMember(w, member));
                    // The others learn of the new member before it is added to the list; its ID is
                    // passed too, so it never receives its own join notice.
                    PacketSendAllMember(ref joined, member.ID);
                    AddMember(member);
                    WriteMessage(listBoxMember.Items[MemberList.Count - 1] + " joined.\n", SystemMessageColor);
                    break;
                case 3:
                    // Only the first welcome counts. Setting ServerName here also stops Begin's
                    // join timeout.
                    if (ServerMode != MainForm.SERVER_MODE.CLIENT || ServerName != null)
                    {
                        break;
                    }
                    MemberList[0].ID = br.ReadUInt16();
                    ServerName = br.ReadString();
                    Text = "MTSP - " + ServerName;
                    if (br.ReadBoolean())
                    {
                        ListView = MainForm.LIST_VIEW.LIST_COMMENT_ONLY;
                        listBoxMember.Items[0] = "◆";
                    }
                    for (int n = br.ReadInt32(); n > 0; n--)
                    {
                        member = ReadMember(br, remote);
                        // A member with the player's own ID is skipped, since row 0 already holds
                        // the local player.
                        if (member.ID != MemberList[0].ID)
                        {
                            AddMember(member);
                        }
                    }
                    WriteMessage("Joined the lobby " + ServerName + ".\n", SystemMessageColor);
                    break;
                case 4:
                    AddMember(ReadMember(br, remote));
                    WriteMessage(listBoxMember.Items[MemberList.Count - 1] + " joined.\n", SystemMessageColor);
                    break;
                case 5:
                    // Chat and state messages are taken only from listed IDs. The host then relays
                    // them unchanged to everyone else.
                    i = FindMember(id = br.ReadUInt16());
                    if (i > 0)
                    {
                        WriteMessage(MemberList[i].NAME + ": " + br.ReadString() + "\n", TalkMessageColor);
                        RelayLobby(data, id);
                    }
                    break;
                case 6:
                    i = FindMember(id = br.ReadUInt16());
                    if (i > 0)
                    {
                        MemberList[i].STATE = br.ReadByte();
                        listBoxMember.Invalidate();
                        RelayLobby(data, id);
                    }
                    break;
                case 7:
                    id = br.ReadUInt16();
                    // For a member, ID 0 means the host is leaving, and the member starts over
                    // with Restart.
                    if (ServerMode == MainForm.SERVER_MODE.CLIENT && id == 0)
                    {
                        WriteMessage("The host left the lobby.\n", SystemMessageColor);
                        Restart();
                        break;
                    }
                    i = FindMember(id);
                    if (i > 0)
                    {
                        WriteMessage(listBoxMember.Items[i] + " left.\n", SystemMessageColor);
                        Monitor.Enter(MemberList);
                        try
                        {
                            MemberList.RemoveAt(i);
                            listBoxMember.Items.RemoveAt(i);
                        }
                        finally
                        {
                            Monitor.Exit(MemberList);
                        }
                        RelayLobby(data, id);
                    }
                    break;
                case 8:
                    // Bytes 1-2 hold the challenger's ID.
                    ReceiveChallenge(BitConverter.ToUInt16(data, 1), remote);
                    break;
                // The answer and the match start pass through the UI thread, so the challenged
                // member's StartMatch runs there.
                case 9:
                case 12:
                    ReceiveVersus(data, remote);
                    break;
                case 15:
                    // The target also sends message 15 when its player turns spectators off, and
                    // it is shown here the same way.
                    if (remote.Equals(WatchTarget))
                    {
                        WriteMessage("Spectating was refused.\n", ErrorMessageColor);
                        QuitWatch(false);
                    }
                    break;
                case 27:
                    ReceiveWatchRequest(BitConverter.ToUInt16(data, 1), remote);
                    break;
                case 30:
                    Monitor.Enter(SpectatorList);
                    try
                    {
                        // Message 30 holds the leaving spectator's ID in bytes 1-2.
                        SpectatorList.RemoveAll(s => s.ID == BitConverter.ToUInt16(data, 1));
                    }
                    finally
                    {
                        Monitor.Exit(SpectatorList);
                    }
                    break;
            }
        }

        private void RelayLobby(byte[] data, ushort id)
        {
            if (ServerMode == MainForm.SERVER_MODE.SERVER)
            {
                PacketSendAllMember(ref data, id);
            }
        }

        /// <summary>
        /// Runs the game executable set in Settings. Mode 0 is free play, 1 and 2 a match as
        /// player 1 or 2, 3 replay playback and 4 spectating. Returns false when it refuses.
        /// </summary>
        private bool StartGame(uint mode)
        {
            System.Collections.Generic.Queue<ushort>[] replay = null;

            if (GameThread != null && GameThread.IsAlive)
            {
                WriteMessage("A game is running already.\n", ErrorMessageColor);
                return false;
            }
            if (string.IsNullOrEmpty(Settings.Game) || !File.Exists(Settings.Game))
            {
                WriteMessage("Set the game executable in Options > Settings first. (" + Settings.Game + ")\n", ErrorMessageColor);
                return false;
            }
            // Replay mode reads the chosen file into two queues before the game starts.
            if (mode == 3u)
            {
                if (string.IsNullOrEmpty(ReplayFilePath))
                {
                    if (openFileDialog1.ShowDialog(this) != DialogResult.OK)
                    {
                        return false;
                    }
                    ReplayFilePath = openFileDialog1.FileName;
                }
                replay = ReadReplay(ReplayFilePath);
            }

            // The game runs with no window, with all three standard streams redirected and with
            // its own folder as working directory.
            ProcessStartInfo info = new ProcessStartInfo(Settings.Game);
            info.WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(Settings.Game));
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            try
            {
                GameProcess = Process.Start(info);
            }
            catch (Exception ex)
            {
                WriteMessage("Can't start the game: " + ex.Message + "\n", ErrorMessageColor);
                return false;
            }

            // RunGame gets this process object, so a later StartGame that replaces GameProcess
            // doesn't change the game this thread talks to.
            Process game = GameProcess;
            GameThread = new Thread(() => RunGame(game, mode, replay));
            // A background thread doesn't keep the program running after the form closes.
            GameThread.IsBackground = true;
            GameThread.Start();
            WriteMessage("The game started.\n", SystemMessageColor);
            return true;
        }

        /// <summary>
        /// GameThread: answers each pad value that the game writes with the value it uses, as the
        /// mode says, until the game ends or the mode runs out of inputs.
        /// </summary>
        private unsafe void RunGame(Process game, uint mode, System.Collections.Generic.Queue<ushort>[] replay)
        {
            _REPLAY_INFO ri = new _REPLAY_INFO();
            BinaryWriter bw = null;
            string replayPath = null;
            // In a match, the local player is player mode - 1: the challenger (mode 1) is player 0
            // and the challenged member (mode 2) is player 1.
            bool match = mode == 1u || mode == 2u;
            int player = 0;
            uint watched = 0;

            try
            {
                if (match && toolStripMenuItemRecordReplay.Checked)
                {
                    bw = OpenReplay(&ri, out replayPath);
                }
                string line;
                // The game writes one decimal value per line and waits for an answer line; the
                // lines alternate between player 0 and player 1, which player tracks. A line that
                // isn't a number makes ushort.Parse throw, which ends the loop through the general
                // handler and is logged.
                while ((line = game.StandardOutput.ReadLine()) != null)
                {
                    ushort value = ushort.Parse(line);
                    bool more = true;
                    switch (mode)
                    {
                        case 1u:
                        case 2u:
                            if (player == mode - 1u)
                            {
                                value = LocalInput(value);
                            }
                            else
                            {
                                // If this returns false, because the match has ended or the
                                // opponent went silent, the loop stops answering without
                                // recording.
                                more = RemoteInput(out value);
                            }
                            if (more)
                            {
                                RecordInput(value, bw, &ri, AllowWatch);
                            }
                            break;
                        case 3u:
                            // Playback ends when the current player's queue is empty; the 0 is
                            // never sent.
                            more = replay[player].Count > 0;
                            value = more ? replay[player].Dequeue() : (ushort)0;
                            break;
                        case 4u:
                            // watched counts every value of both players, so it is the index into
                            // WatchHistory's interleaved entries.
                            more = WatchInput(watched++, out value);
                            break;
                    }
                    if (!more)
                    {
                        break;
                    }
                    game.StandardInput.WriteLine(value);
                    player ^= 1;
                }
                // Closing standard input lets the game see that no more answers come.
                game.StandardInput.Close();
            }
            catch (IOException)
            {
            }
            catch (Exception ex)
            {
                Module1.WriteErrorLog(ex.ToString(), "Game");
            }

            try
            {
                // Standard error is read only after the loop ends, and its trimmed text is shown
                // as the game's result.
                string result = game.StandardError.ReadToEnd().Trim();
                game.WaitForExit();
                WriteMessage("The game ended. " + result + "\n", SystemMessageColor);
                if (match)
                {
                    // Message 14 tells the opponent no more inputs will come, which ends its
                    // RemoteInput once its buffered inputs are used.
                    Send(new byte[] { 14 }, NetVS.IP_EP);
                    if (bw != null)
                    {
                        CloseReplay(bw, &ri);
                        WriteMessage("Replay saved: " + replayPath + "\n", SystemMessageColor);
                    }
                    // Setting NetVS to null also ends the match for Spectacle, which then sends
                    // the last entries with the end flag set.
                    NetVS = null;
                    ChangeState((byte)(toolStripMenuItemAfterRest.Checked ? 1 : 0));
                }
                if (mode == 4u)
                {
                    // WaitingWatch is cleared first, so QuitWatch on the UI thread only tells the
                    // target and restores the state, without killing the game a second time.
                    WaitingWatch = 0u;
                    BeginInvoke(new Action(() => QuitWatch(true)));
                }
            }
            catch (Exception ex)
            {
                Module1.WriteErrorLog(ex.ToString(), "Game");
            }
        }

        /// <summary>Ends the running game; its GameThread ends with it.</summary>
        private void QuitGame()
        {
            Process game = GameProcess;
            // Returns when no game runs, so /quit and FormClosed can call it at any time.
            if (GameThread == null || !GameThread.IsAlive || game == null)
            {
                return;
            }
            try
            {
                game.Kill();
                // Waits up to one second for the exit. InvalidOperationException, as for a process
                // that has already exited, is ignored.
                game.WaitForExit(1000);
            }
            catch (InvalidOperationException)
            {
            }
            // A GameThread waiting for the opponent's input wakes and sees the game has ended.
            MainForm.VersusInfo vs = NetVS;
            if (vs != null)
            {
                Monitor.Enter(vs.REMOTE);
                try
                {
                    Monitor.PulseAll(vs.REMOTE);
                }
                finally
                {
                    Monitor.Exit(vs.REMOTE);
                }
            }
        }

        /// <summary>
        /// Opens a new .mtr file in the replays folder, writes the header and starts ri as
        /// RecordInput needs it.
        /// </summary>
        private unsafe BinaryWriter OpenReplay(_REPLAY_INFO* ri, out string path)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "replays");
            Directory.CreateDirectory(folder);
            // The file is named from the current time in the pattern yyyyMMdd_HHmmss.mtr, inside a
            // replays folder next to the program.
            path = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".mtr");

            // P1ID comes from Challenge or ReceiveChallenge. A header value of 51 would make
            // RecordInput and ReadReplay use the raw layout.
            ri->P1ID = P1ID;
            ri->P[0] = 65535;
            ri->P[1] = 65535;
            ri->RLE[0] = 0;
            ri->RLE[1] = 0;
            ri->CURRENT = 0;
            BinaryWriter bw = new BinaryWriter(File.Create(path));
            bw.Write(ri->P1ID);
            return bw;
        }

        /// <summary>Writes each player's last pending run and closes the file.</summary>
        private unsafe void CloseReplay(BinaryWriter bw, _REPLAY_INFO* ri)
        {
            for (int i = 0; i < 2; i++)
            {
                // A player whose P is still 65535 had no input, and nothing is written for that
                // player.
                if (ri->P[i] != 65535)
                {
                    bw.Write((ushort)(ri->P[i] | i << 11));
                    bw.Write(ri->RLE[i]);
                }
            }
            bw.Close();
        }

        /// <summary>
        /// Each player's inputs in their order, from both layouts that RecordInput writes: raw
        /// values alternating between the players when P1ID is 51, else runs of value and count.
        /// </summary>
        private static System.Collections.Generic.Queue<ushort>[] ReadReplay(string path)
        {
            System.Collections.Generic.Queue<ushort>[] inputs = { new System.Collections.Generic.Queue<ushort>(), new System.Collections.Generic.Queue<ushort>() };

            using (BinaryReader br = new BinaryReader(File.OpenRead(path)))
            {
                Stream stream = br.BaseStream;
                // The header is the P1ID that OpenReplay wrote.
                if (br.ReadUInt16() == 51)
                {
                    // Raw layout: values go to players 0, 1, 0 and so on until fewer than two
                    // bytes remain.
                    for (int player = 0; stream.Length - stream.Position >= 2; player ^= 1)
                    {
                        inputs[player].Enqueue(br.ReadUInt16());
                    }
                    return inputs;
                }
                // Run layout: 3-byte records of a value and a count. A record of 0x0805 with count
                // 2 gives player 1 the input 5 three times. Trailing bytes shorter than a record
                // are ignored.
                while (stream.Length - stream.Position >= 3)
                {
                    ushort value = br.ReadUInt16();
                    for (int count = br.ReadByte(); count >= 0; count--)
                    {
                        inputs[value >> 11 & 1].Enqueue((ushort)(value & 0x7FF));
                    }
                }
            }
            return inputs;
        }

        /// <summary>
        /// Challenges the member of this row, or a random free member when index is below 1.
        /// </summary>
        private void Challenge(int index)
        {
            // The challenge is refused when offline, when not free, or while a game or a handshake
            // runs.
            if (UDP == null || MemberList[0].STATE != 0u || (GameThread != null && GameThread.IsAlive) || (VersusThread != null && VersusThread.IsAlive))
            {
                WriteMessage("You can challenge only while you are free in a lobby.\n", ErrorMessageColor);
                return;
            }
            if (index < 1)
            {
                System.Collections.Generic.List<int> free = new System.Collections.Generic.List<int>();
                for (int i = 1; i < MemberList.Count; i++)
                {
                    if (MemberList[i].STATE == 0u)
                    {
                        free.Add(i);
                    }
                }
                if (free.Count == 0)
                {
                    WriteMessage("No member is free to challenge.\n", ErrorMessageColor);
                    return;
                }
                // The pick is random among the free rows from 1 up; with no free member, the
                // challenge stops above.
                index = free[new Random().Next(free.Count)];
            }
            else if (MemberList[index].STATE != 0u)
            {
                WriteMessage(listBoxMember.Items[index] + " is not free.\n", ErrorMessageColor);
                return;
            }

            string opponent = listBoxMember.Items[index].ToString();
            // NetVS is ready before message 8 goes out, so ReceiveVersus finds it when the answer
            // comes. The challenger is player 1.
            NetVS = NewVersus(MemberList[index].IP_EP);
            P1ID = MemberList[0].ID;
            P2ID = MemberList[index].ID;
            WriteMessage("Challenging " + opponent + "...\n", SystemMessageColor);
            VersusThread = new Thread(() => Versus(NetVS, opponent));
            VersusThread.IsBackground = true;
            VersusThread.Start();
        }

        private static MainForm.VersusInfo NewVersus(IPEndPoint ep)
        {
            MainForm.VersusInfo vs = new MainForm.VersusInfo();
            vs.IP_EP = ep;
            vs.PING = new uint[4];
            vs.PONG = new uint[4];
            // LOCAL and REMOTE hold more than the largest DELAY; SEND the largest input message.
            vs.LOCAL = new ushort[64];
            vs.REMOTE = new ushort[64];
            // (20 + 1) * 2 + 5 = 47 bytes: message 13 with its frame and 21 inputs at the largest
            // DELAY, 20.
            vs.SEND = new byte[(20 + 1) * 2 + 5];
            vs.SEND[0] = 13;
            return vs;
        }

        /// <summary>
        /// VersusThread, the challenger's handshake: waits for the answer, settles the delay
        /// (measured for Auto), tells it to the opponent and starts the match.
        /// </summary>
        private void Versus(MainForm.VersusInfo vs, string opponent)
        {
            uint delay = DelaySetting;

            // The lock on vs is held through the handshake; Monitor.Wait releases it so
            // ReceiveVersus can record the answer or a pong and pulse.
            Monitor.Enter(vs);
            try
            {
                Send(Packet(8, w => w.Write(MemberList[0].ID)), vs.IP_EP);
                // Waits up to 5 seconds for message 9. If WAITING is still 0 afterwards, no answer
                // came.
                Monitor.Wait(vs, 5000);
                if (vs.WAITING <= 0)
                {
                    WriteMessage(opponent + (vs.WAITING == 0 ? " didn't answer the challenge.\n" : " refused the challenge.\n"), ErrorMessageColor);
                    NetVS = null;
                    return;
                }
                WriteMessage(opponent + " accepted the challenge.\n", SystemMessageColor);

                // Worked example: pongs 80 apart give a total of 320, an average of 80 and a half
                // of 40. Delay 2 gives 33, which is too little, and delay 3 gives 50, so the delay
                // is 3. The result always lies between 2 and 20.
                if (delay == 0u)
                {
                    uint total = 0;
                    // Four delay pings, one at a time, each waited for up to a second.
                    for (vs.SEQUENCE = 0; vs.SEQUENCE < vs.PING.Length; vs.SEQUENCE++)
                    {
                        vs.PING[vs.SEQUENCE] = Module1.timeGetTime();
                        vs.PONG[vs.SEQUENCE] = vs.PING[vs.SEQUENCE] + 1000u;
                        Send(new byte[] { 10, (byte)vs.SEQUENCE }, vs.IP_EP);
                        Monitor.Wait(vs, 1000);
                        total += vs.PONG[vs.SEQUENCE] - vs.PING[vs.SEQUENCE];
                    }
                    // The smallest delay whose time at 60 frames a second covers half the round trip.
                    for (delay = 2u; delay < 20u && delay * 1000u / 60u < total / (uint)vs.PING.Length / 2u; delay++)
                    {
                    }
                }
            }
            finally
            {
                Monitor.Exit(vs);
            }
            // Message 12 goes out after the lock is released, and the opponent starts its game in
            // mode 2 with the same delay.
            Send(new byte[] { 12, (byte)delay }, vs.IP_EP);
            StartMatch(vs, delay, 1u);
        }

        /// <summary>The challenged member accepts when it is free and no game runs.</summary>
        private void ReceiveChallenge(ushort id, IPEndPoint remote)
        {
            int i = FindMember(id);
            bool accept = i > 0 && MemberList[0].STATE == 0u && (GameThread == null || !GameThread.IsAlive) && (VersusThread == null || !VersusThread.IsAlive);

            // NetVS is ready before the answer, so the challenger's first inputs are kept.
            if (accept)
            {
                NetVS = NewVersus(remote);
                P1ID = id;
                P2ID = MemberList[0].ID;
            }
            // Message 9: byte 1 is 1 to accept and 0 to refuse. A refusal leaves NetVS as it was.
            Send(new byte[] { 9, (byte)(accept ? 1 : 0) }, remote);
            if (i > 0)
            {
                WriteMessage(listBoxMember.Items[i] + (accept ? " challenged you.\n" : " challenged you; refused, you are not free.\n"), SystemMessageColor);
            }
        }

        private void ReceiveVersus(byte[] data, IPEndPoint remote)
        {
            MainForm.VersusInfo vs = NetVS;
            // Match messages are taken only from the current opponent's endpoint; anything that
            // arrives with no match prepared is dropped.
            if (vs == null || !remote.Equals(vs.IP_EP))
            {
                return;
            }

            switch (data[0])
            {
                case 9:
                case 11:
                    Monitor.Enter(vs);
                    try
                    {
                        if (data[0] == 9)
                        {
                            // Any byte other than 1 counts as a refusal.
                            vs.WAITING = data[1] == 1 ? 1 : -1;
                        }
                        else if (data[1] == vs.SEQUENCE && vs.SEQUENCE < vs.PONG.Length)
                        {
                            // Only the pong for the ping in flight is timed; a late pong for an
                            // earlier ping is dropped.
                            vs.PONG[data[1]] = Module1.timeGetTime();
                        }
                        Monitor.Pulse(vs);
                    }
                    finally
                    {
                        Monitor.Exit(vs);
                    }
                    break;
                case 12:
                    // The challenged side takes the delay from byte 1 and plays as player 2.
                    StartMatch(vs, data[1], 2u);
                    break;
                case 13:
                case 14:
                    Monitor.Enter(vs.REMOTE);
                    try
                    {
                        if (data[0] == 14)
                        {
                            // The opponent's game has ended: no more inputs will come.
                            vs.WAITING = -1;
                        }
                        else
                        {
                            // Each message holds frames L_FRAME to L_FRAME + DELAY; only the next
                            // frames not yet held are kept.
                            uint frame = BitConverter.ToUInt32(data, 1);
                            // Worked example: with R_FRAME at 10, a message for frame 8 at DELAY 3
                            // holds frames 8 to 11. Frames 8 and 9 are already held, 10 and 11 are
                            // kept, and R_FRAME becomes 12. From a message that starts past
                            // R_FRAME, nothing is kept.
                            for (int i = 5; i + 1 < data.Length; i += 2, frame++)
                            {
                                if (frame == vs.R_FRAME)
                                {
                                    vs.REMOTE[(int)(frame % (uint)vs.REMOTE.Length)] = BitConverter.ToUInt16(data, i);
                                    vs.R_FRAME++;
                                }
                            }
                        }
                        // Wakes RemoteInput on GameThread so it looks again.
                        Monitor.PulseAll(vs.REMOTE);
                    }
                    finally
                    {
                        Monitor.Exit(vs.REMOTE);
                    }
                    break;
            }
        }

        /// <summary>
        /// Starts this side's game in mode 1 or 2. Once the game runs, it sets state 2 and starts
        /// the thread that feeds spectators.
        /// </summary>
        private void StartMatch(MainForm.VersusInfo vs, uint delay, uint mode)
        {
            vs.DELAY = delay;
            WriteMessage("The match starts with a delay of " + delay + " frames.\n", SystemMessageColor);

            Monitor.Enter(InputHistory);
            try
            {
                // Spectators of an earlier match start over, as InputFrame and each spectator's
                // FRAME go back to 0.
                InputFrame = 0u;
            }
            finally
            {
                Monitor.Exit(InputHistory);
            }
            Monitor.Enter(SpectatorList);
            try
            {
                SpectatorList.ForEach(s => s.FRAME = 0u);
            }
            finally
            {
                Monitor.Exit(SpectatorList);
            }

            if (!StartGame(mode))
            {
                // If the game can't start, the opponent is told with message 14, and its
                // RemoteInput then ends.
                Send(new byte[] { 14 }, vs.IP_EP);
                NetVS = null;
                return;
            }
            ChangeState(2);
            SpectacleThread = new Thread(Spectacle);
            SpectacleThread.IsBackground = true;
            SpectacleThread.Start();
        }

        /// <summary>
        /// The opponent's input for the next frame, waiting while it hasn't arrived. False when
        /// the match has ended or the opponent was silent for 10 seconds.
        /// </summary>
        private bool RemoteInput(out ushort value)
        {
            MainForm.VersusInfo vs = NetVS;
            value = 0;

            Monitor.Enter(vs.REMOTE);
            try
            {
                // Waits while every received frame has been read. Buffered frames are still handed
                // out after message 14, because the end is checked only when none are left.
                while (vs.R_FRAME <= (uint)vs.R_READ)
                {
                    if (vs.WAITING < 0 || GameProcess.HasExited)
                    {
                        return false;
                    }
                    // Monitor.Wait releases REMOTE so ReceiveVersus can add frames; a false return
                    // means 10 seconds passed with no pulse.
                    if (!Monitor.Wait(vs.REMOTE, 10000))
                    {
                        WriteMessage("The opponent was silent for 10 seconds. The match ends.\n", ErrorMessageColor);
                        return false;
                    }
                }
                value = vs.REMOTE[vs.R_READ % vs.REMOTE.Length];
                vs.R_READ++;
                return true;
            }
            finally
            {
                Monitor.Exit(vs.REMOTE);
            }
        }

        private void ReceiveWatchRequest(ushort id, IPEndPoint remote)
        {
            int i = FindMember(id);

            if (!AllowWatch)
            {
                // While spectators are off, the request is refused with message 15.
                Send(new byte[] { 15 }, remote);
                return;
            }
            Monitor.Enter(SpectatorList);
            try
            {
                SpectatorInfo spectator = new SpectatorInfo();
                spectator.ID = id;
                spectator.IP_EP = remote;
                // A repeated request replaces the old entry, so that spectator starts again from
                // entry 0, the default FRAME.
                SpectatorList.RemoveAll(s => s.ID == id);
                SpectatorList.Add(spectator);
            }
            finally
            {
                Monitor.Exit(SpectatorList);
            }
            if (i > 0)
            {
                WriteMessage(listBoxMember.Items[i] + " is spectating.\n", SystemMessageColor);
            }
        }

        /// <summary>
        /// SpectacleThread: while the match runs, sends each spectator the InputHistory entries
        /// from its FRAME on; after the end, until they hold all of them or a few seconds pass.
        /// </summary>
        private void Spectacle()
        {
            bool ended;
            int after = 0;
            bool pending;

            do
            {
                // ended is read before the entries are sent, so inputs recorded before NetVS
                // became null still go out in this pass or a later one.
                ended = NetVS == null;
                pending = false;
                Monitor.Enter(SpectatorList);
                try
                {
                    foreach (SpectatorInfo spectator in SpectatorList)
                    {
                        byte[] packet;
                        Monitor.Enter(InputHistory);
                        try
                        {
                            // Each message holds up to 512 entries: 12 header bytes plus 1024. It
                            // is sent every 50 ms until the spectator acknowledges with message
                            // 17, so lost messages are sent again.
                            uint count = Math.Min(InputFrame - spectator.FRAME, 512u);
                            pending |= count > 0u;
                            packet = Packet(16, w =>
                            {
                                w.Write(P1ID);
                                w.Write(P2ID);
                                // The end is told with the last entries, not before.
                                w.Write(ended && spectator.FRAME + count == InputFrame);
                                w.Write(spectator.FRAME);
                                w.Write((ushort)count);
                                for (uint f = spectator.FRAME; f < spectator.FRAME + count; f++)
                                {
                                    w.Write(InputHistory[(int)(f % (uint)InputHistory.Length)]);
                                }
                            });
                        }
                        finally
                        {
                            Monitor.Exit(InputHistory);
                        }
                        Send(packet, spectator.IP_EP);
                    }
                }
                finally
                {
                    Monitor.Exit(SpectatorList);
                }
                // After the match ends, the loop goes on while some spectator lacks entries, for
                // at most 60 more passes, about 3 seconds. With no spectators it stops at once.
                Thread.Sleep(50);
            }
            while (!ended || (pending && ++after < 60));
        }

        /// <summary>The spectator keeps the entries it gets in WatchHistory and starts the game on the first.</summary>
        private void ReceiveWatch(byte[] data, IPEndPoint remote)
        {
            if (!remote.Equals(WatchTarget))
            {
                return;
            }
            // The header offsets follow Spectacle's layout: the IDs at bytes 1 and 3, the end flag
            // at 5, the first frame at 6, the count at 10, and the entries from 12.
            P1ID = BitConverter.ToUInt16(data, 1);
            P2ID = BitConverter.ToUInt16(data, 3);
            uint frame = BitConverter.ToUInt32(data, 6);
            int count = BitConverter.ToUInt16(data, 10);

            Monitor.Enter(WatchHistory);
            try
            {
                for (int i = 0; i < count; i++, frame++)
                {
                    // Only the next expected entry is kept, so entries already held and entries
                    // past a gap are dropped; they come again in a later message.
                    if (frame == WatchFrame)
                    {
                        WatchHistory[(int)(frame % (uint)WatchHistory.Length)] = BitConverter.ToUInt16(data, 12 + i * 2);
                        WatchFrame++;
                    }
                }
                // The end flag of the latest message counts. WatchInput stops once it has used
                // every entry held.
                WatchEnded = data[5] != 0;
                Monitor.PulseAll(WatchHistory);
            }
            finally
            {
                Monitor.Exit(WatchHistory);
            }

            // Every message is acknowledged with the number of entries held, which moves the
            // player's FRAME for this spectator.
            Send(Packet(17, w => { w.Write(MemberList[0].ID); w.Write(WatchFrame); }), remote);

            // The first entries start the game on the UI thread. WaitingWatch is set to 1 at once,
            // so later messages don't start the game again.
            if (WaitingWatch == 0u && WatchFrame > 0u)
            {
                WaitingWatch = 1u;
                BeginInvoke(new Action(() =>
                {
                    if (!StartGame(4u))
                    {
                        WaitingWatch = 0u;
                        QuitWatch(true);
                    }
                }));
            }
        }

        /// <summary>
        /// The watched match's input at this index; while it hasn't arrived, WaitingWatch is 2 and
        /// the thread waits on WatchHistory. False when the match or spectating has ended.
        /// </summary>
        private bool WatchInput(uint index, out ushort value)
        {
            value = 0;
            Monitor.Enter(WatchHistory);
            try
            {
                while (index >= WatchFrame)
                {
                    // Entries already held are returned even after the end; WatchInput stops only
                    // when the index runs past them.
                    if (WatchEnded || WaitingWatch == 0u)
                    {
                        return false;
                    }
                    WaitingWatch = 2u;
                    // Ten seconds with no message, or QuitWatch setting WaitingWatch to 0 before
                    // its pulse, ends the watched game's input.
                    bool woken = Monitor.Wait(WatchHistory, 10000);
                    if (WaitingWatch == 0u || !woken)
                    {
                        return false;
                    }
                    WaitingWatch = 1u;
                }
                value = WatchHistory[(int)(index % (uint)WatchHistory.Length)];
                return true;
            }
            finally
            {
                Monitor.Exit(WatchHistory);
            }
        }
    }
}
