using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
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

        private static OptionForm Option;
        private static System.Drawing.Color TalkMessageColor;
        private static System.Drawing.Color SystemMessageColor;
        private static System.Drawing.Color ErrorMessageColor;
        private static System.Drawing.Color DebugMessageColor;

        private static System.Drawing.Color NoticeBackColor;
        private static System.Drawing.Color CommentBackColor;
        private static System.Drawing.Color SecretColor;
        private static System.Drawing.Color[] NameColor;
        private static System.Drawing.Color[] StateRectColor;

        private static MainForm.SERVER_MODE ServerMode;
        private static MainForm.LIST_VIEW ListView;
        private static string ReplayFilePath;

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

        private static bool IsFormClosing;

        private static System.Collections.Generic.List<string> ChatHistory;
        private static int ChatHistoryNumber;
        private static System.Collections.Generic.List<MainForm.MemberInfo> MemberList;
        private static ushort IDCounter;
        private static uint Ping;
        private static Thread GameThread;
        private static UdpClient UDP;
        private static string ServerName;
        private static bool AfterCloseUDP;
        private static Thread SonarThread;
        private static bool Ranging;
        private static bool SonarSleeping;
        private static Thread VersusThread;
        private class VersusInfo
        {
            public uint SEQUENCE;
            public bool SLEEPING;
            public int WAITING;
            public uint START_UP;

            public IPEndPoint IP_EP;
            public uint[] PING;
            public uint[] PONG;

            public uint DELAY;
            public uint INTERVAL;
            public uint INTERVAL2;
            public byte[] SEND;

            public ushort[] LOCAL;
            public uint L_FRAME;
            public int L_READ;
            public ushort[] REMOTE;
            public uint R_FRAME;
            public int R_READ;
        }
        private static MainForm.VersusInfo NetVS;
        private static Thread SpectacleThread;
        private class SpectatorInfo
        {
            public ushort ID;
            public IPEndPoint IP_EP;
            public uint FRAME;
        }
        private static System.Collections.Generic.List<SpectatorInfo> SpectatorList;
        private static bool AllowWatch;
        private static uint WaitingWatch;
        private static IPEndPoint WatchTarget;
        private static ushort TargetID;
        private static ushort P1ID;
        private static ushort P2ID;
        private static uint WatchFrame;
        private static ushort[] WatchHistory;

        private ushort LocalInput(ushort eax)
        {
            // When both bit 0 and bit 1 are set, only bit 1 is cleared, so 0x0007 becomes 0x0005
            // before it is buffered.
            if ((eax & 3) == 3)
            {
                eax &= 0xFFFD;
            }

            // Every read and write of the LOCAL ring and its counters happens under the lock on
            // LOCAL, and any other code that touches them must take the same lock.
            Monitor.Enter(NetVS.LOCAL);

            try
            {
                bool flag;
                // The new input is stored DELAY slots ahead of the read position and the slot at
                // L_READ is returned, so input takes effect DELAY frames after it is pressed. With
                // L_READ 10, DELAY 4 and a ring of 64, the write lands in slot 14 and slot 10 is
                // returned. LOCAL.Length must be greater than DELAY, or the write lands on the
                // slot about to be read.
                NetVS.LOCAL[(int)((uint)(NetVS.L_READ + (int)NetVS.DELAY) % (uint)NetVS.LOCAL.Length)] = eax;
                eax = NetVS.LOCAL[NetVS.L_READ];

                flag = true;
                // INTERVAL 0 sends every frame. INTERVAL 1 skips one frame in every INTERVAL2;
                // with INTERVAL2 4, frames 3, 7 and 11 go unsent, and INTERVAL2 must then be
                // nonzero. A larger INTERVAL sends only on frames that are multiples of it.
                if (NetVS.INTERVAL > 0)
                {
                    if (NetVS.INTERVAL == 1)
                    {
                        if (NetVS.L_FRAME % NetVS.INTERVAL2 == NetVS.INTERVAL2 - 1)
                        {
                            flag = false;
                        }
                    }
                    else
                    {
                        if (NetVS.L_FRAME % NetVS.INTERVAL != 0)
                        {
                            flag = false;
                        }
                    }
                }

                if (flag)
                {
                    // Packet layout: byte 0 is left as already set in SEND, bytes 1 to 4 hold
                    // L_FRAME in BitConverter byte order, then DELAY + 1 two-byte inputs starting
                    // at L_READ. Because each packet repeats the inputs of the following frames, a
                    // skipped or lost packet is covered by the next one.
                    Array.Copy(BitConverter.GetBytes(NetVS.L_FRAME), 0, NetVS.SEND, 1, 4);

                    for (uint i = 0; i <= NetVS.DELAY; i++)
                    {
                        Array.Copy(BitConverter.GetBytes(NetVS.LOCAL[(int)((uint)(NetVS.L_READ + (int)i) % (uint)NetVS.LOCAL.Length)]), 0, NetVS.SEND, (int)i * 2 + 5, 2);
                    }

                    // The length is (DELAY + 1) * 2 + 5, so DELAY 4 sends 15 bytes, and SEND must
                    // be at least that long.
                    UDP.BeginSend(NetVS.SEND, (int)(NetVS.DELAY + 1) * 2 + 5, NetVS.IP_EP, new AsyncCallback(SendPackets), UDP);
                }

                // The counters advance only after sending, so the frame number in the packet
                // matches its first input.
                NetVS.L_FRAME++;
                NetVS.L_READ++;
                NetVS.L_READ %= NetVS.LOCAL.Length;
            }
            finally
            {
                Monitor.Exit(NetVS.LOCAL);
            }

            return eax;
        }

        private static uint InputFrame;
        private static ushort[] InputHistory;
        /// <summary>
        /// When P1ID is 51, each call writes one raw ushort. Otherwise calls alternate between two
        /// players through CURRENT and are run-length encoded per player.
        /// </summary>
        private unsafe void RecordInput(ushort eax, BinaryWriter bw, _REPLAY_INFO* ri, [MarshalAs(UnmanagedType.U1)] bool send_packet)
        {
            if (bw != null)
            {
                if (ri->P1ID == 51)
                {
                    bw.Write(eax);
                }
                else
                {
                    // 65535 marks a player with no pending value, so P must start at 65535 before
                    // the first call.
                    if (ri->P[(int)ri->CURRENT] == 65535)
                    {
                        ri->P[(int)ri->CURRENT] = eax;
                    }
                    else
                    {
                        // The RLE byte counts repeats after the first frame, so a one-frame run is
                        // written with count 0.
                        if (eax == ri->P[(int)ri->CURRENT])
                        {
                            // At 255 repeats the run is written as 256 frames, and the counter
                            // restarts at 0 for the current frame, which begins a new run of the
                            // same value.
                            if (ri->RLE[(int)ri->CURRENT] == 255)
                            {
                                // Each entry is the value with bit 11 set for player CURRENT 1,
                                // then the count byte. Inputs must stay below 0x800 to keep the
                                // player tag readable. Value 0x0010 for player 1 held three frames
                                // is written as 0x0810 and 2.
                                bw.Write((ushort)(ri->P[(int)ri->CURRENT] | ri->CURRENT << 11));
                                bw.Write(ri->RLE[(int)ri->CURRENT]);
                                ri->RLE[(int)ri->CURRENT] = 0;
                            }
                            else
                            {
                                ri->RLE[(int)ri->CURRENT] = (byte)(ri->RLE[(int)ri->CURRENT] + 1);
                            }
                        }
                        else
                        {
                            bw.Write((ushort)(ri->P[(int)ri->CURRENT] | ri->CURRENT << 11));
                            bw.Write(ri->RLE[(int)ri->CURRENT]);
                            ri->P[(int)ri->CURRENT] = eax;
                            ri->RLE[(int)ri->CURRENT] = 0;
                        }
                    }
                    // Each player's final pending run stays in ri and is not written by this
                    // method.
                    ri->CURRENT ^= 1;
                }
            }

            if (send_packet && UDP != null)
            {
                Monitor.Enter(MainForm.InputHistory);
                try
                {
                    // InputHistory is a ring indexed by frame number, and readers must take the
                    // same lock.
                    InputHistory[(int)(InputFrame % (uint)InputHistory.Length)] = eax;
                    InputFrame += 1u;
                }
                finally
                {
                    Monitor.Exit(MainForm.InputHistory);
                }
            }
        }

        /// <summary>
        /// Index 0 is the local player and is skipped. The member whose ID equals received_id is
        /// skipped too, so a relayed packet is not echoed back to its sender.
        /// </summary>
        private void PacketSendAllMember(ref byte[] datagram, uint received_id)
        {
            Monitor.Enter(MemberList);
            try
            {
                for (int i = 1; i < MemberList.Count; i++)
                {
                    MainForm.MemberInfo member = MainForm.MemberList[i];
                    if (received_id != member.ID)
                    {
                        // All sends share one buffer, which must not change until the sends
                        // complete.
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
        /// The socket may be closed while sends are still pending, so ObjectDisposedException at
        /// completion is ignored.
        /// </summary>
        private static void SendPackets(IAsyncResult asyncResult)
        {
            UdpClient udp = null;
            udp = ((UdpClient)asyncResult.AsyncState);
            try
            {
                udp.EndSend(asyncResult);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        protected void QuitWatch([MarshalAs(UnmanagedType.U1)] bool send_packet)
        {
            byte[] packet;

            packet = null;

            // WaitingWatch 2 means the game thread is blocked waiting on WatchHistory.
            if (WaitingWatch > 0u && GameThread != null && GameThread.IsAlive)
            {
                bool deadlocked;

                if (WaitingWatch == 2u)
                {
                    deadlocked = true;
                }
                else
                {
                    deadlocked = false;
                }

                // It is cleared before the pulse, so the woken thread sees that spectating has
                // ended instead of waiting again.
                WaitingWatch = 0u;

                if (deadlocked)
                {
                    Monitor.Enter(MainForm.WatchHistory);
                    try
                    {
                        Monitor.Pulse(MainForm.WatchHistory);
                    }
                    finally
                    {
                        Monitor.Exit(MainForm.WatchHistory);
                    }
                }
                QuitGame();
            }

            if (WatchTarget != null && UDP != null)
            {
                if (send_packet)
                {
                    // Message 30 with the local ID tells the watched host to stop sending to this
                    // client.
                    packet = new byte[3] { 30, 0, 0 };
                    Array.Copy(BitConverter.GetBytes(MemberList[0].ID), 0, packet, 1, 2);
                    UDP.BeginSend(packet, packet.Length, WatchTarget, new AsyncCallback(SendPackets), UDP);
                }

                IDisposable disposable = WatchTarget as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
                WatchTarget = null;
            }

            // This reverses the change made when spectating began: state 3 returns to 0 and 4
            // returns to 1.
            switch (MemberList[0].STATE)
            {
                case 3u:
                    ChangeState((byte)0);
                    break;
                case 4u:
                    ChangeState((byte)1);
                    break;
            }

            toolStripMenuItemWatch.Text = "Spectate";
        }

        protected void Restart()
        {
            StartupForm SF = null;

            // Does nothing while AfterCloseUDP is set.
            if (!AfterCloseUDP)
            {
                // The socket is closed before the member list is cleared.
                CloseUdp(true);

                MemberList.Clear();
                listBoxMember.Items.Clear();
                Text = "MTSP";

                SF = new StartupForm();
                // This blocks until the startup form closes, then the list view is reset to names
                // only before Begin runs.
                SF.ShowDialog(this);
                ListView = MainForm.LIST_VIEW.LIST_NAME_ONLY;
                Begin();
            }
        }

        private delegate void WriteMessageDelegate(string msg, System.Drawing.Color color);

        /// <summary>
        /// Calls from other threads are passed to the UI thread with a blocking Invoke.
        /// </summary>
        protected void WriteMessage(string msg, System.Drawing.Color color)
        {
            object[] args;
            MainForm.WriteMessageDelegate d;
            Exception ex;
            d = null;
            ex = null;
            if (richTextBoxLog.InvokeRequired)
            {
                d = new MainForm.WriteMessageDelegate(WriteMessage);
                args = new object[2]
                {
                    msg,
                    (object)color
                };
                richTextBoxLog.Invoke(d, args);
            }
            else
            {
                // ChatHistory is used as the lock for writing to the log box.
                Monitor.Enter(ChatHistory);
                try
                {
                    try
                    {
                        // The caret moves to the end so the colors apply to the appended text and
                        // not to any selection the user has made.
                        richTextBoxLog.SelectionStart = richTextBoxLog.TextLength;
                        richTextBoxLog.SelectionColor = MainForm.TalkMessageColor;
                        // The timestamp always uses TalkMessageColor, and only the message text
                        // uses the given color.
                        richTextBoxLog.AppendText(DateTime.Now.ToString("[HH:mm:ss] "));
                        richTextBoxLog.SelectionColor = color;
                        richTextBoxLog.AppendText(msg);
                        richTextBoxLog.SelectionStart = richTextBoxLog.TextLength;
                        richTextBoxLog.ScrollToCaret();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (Exception ex1)
                    {
                        ex = ex1;
                        Module1.WriteErrorLog(ex.ToString(), "RichTextBox");
                    }
                }
                finally
                {
                    Monitor.Exit(ChatHistory);
                }
            }
        }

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

        protected void AddListView(ref MemberInfo info)
        {
            switch (ListView)
            {
                case MainForm.LIST_VIEW.LIST_NAME_ONLY:
                    listBoxMember.Items.Add((object)info.NAME);
                    break;
                case MainForm.LIST_VIEW.LIST_COMMENT_FIRST:
                    // An empty comment shows as "◆", so every member still takes one row.
                    if (info.COMMENT.Length > 0)
                    {
                        listBoxMember.Items.Add((object)info.COMMENT);
                    }
                    else
                    {
                        listBoxMember.Items.Add((object)"◆");
                    }
                    break;
                case MainForm.LIST_VIEW.LIST_COMMENT_ONLY:
                    listBoxMember.Items.Add((object)"◆");
                    break;
            }
        }

        /// <summary>
        /// Comment-only view is fixed: the method clears the selection and returns without toggling
        /// or refreshing. With auto_change true, the view toggles between names and comment-first.
        /// With false, the rows are only rewritten.
        /// </summary>
        protected void ChangeListView([MarshalAs(UnmanagedType.U1)] bool auto_change)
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
                // Row i is taken from MemberList[i], so the list box and MemberList must stay in
                // the same order and length.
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

        private void listBoxMember_DrawItem(object sender, DrawItemEventArgs e)
        {
            uint state;
            System.Drawing.Brush brush;

            // Index is -1 when the list box is empty.
            if (e.Index == -1)
            {
                return;
            }

            try
            {
                brush = new System.Drawing.SolidBrush(NameColor[(int)MemberList[e.Index].TYPE]);
                // State 1 uses StateRectColor[0], state 2 uses [1], and states 3 and 4 both use
                // [2]. Any other state draws the normal background.
                switch (state = MemberList[e.Index].STATE)
                {
                    default:
                        e.DrawBackground();
                        break;
                    case 1u:
                        e.Graphics.FillRectangle(new System.Drawing.SolidBrush(StateRectColor[0]), e.Bounds);
                        break;
                    case 2u:
                        e.Graphics.FillRectangle(new System.Drawing.SolidBrush(StateRectColor[1]), e.Bounds);
                        break;
                    case 3u:
                    case 4u:
                        e.Graphics.FillRectangle(new System.Drawing.SolidBrush(StateRectColor[2]), e.Bounds);
                        break;
                }
                e.Graphics.DrawString(listBoxMember.Items[e.Index].ToString(), e.Font, brush, (RectangleF)e.Bounds);
                e.DrawFocusRectangle();
            }
            catch (ArgumentOutOfRangeException)
            {
            }
        }


        private void toolStripMenuItemSetting_Click(object sender, EventArgs e)
        {
            // Only one settings form exists at a time; a later click brings the open one to the
            // front.
            if (Option == null || Option.IsDisposed)
            {
                Option = new OptionForm();
                Option.Show((System.Windows.Forms.IWin32Window)this);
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

        private void toolStripMenuItemReplay_Click(object sender, EventArgs e)
        {
            // The static path is cleared so playback does not carry over a path from an earlier
            // call.
            ReplayFilePath = string.Empty;
            StartGame(3u);
        }

        private void toolStripMenuItemDelayAuto_Click(object sender, EventArgs e)
        {
            // 0 selects automatic delay. The numbered items pass their number.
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

        private void richTextBoxLog_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            Uri uri;
            // Only absolute http and https links are passed to Process.Start.
            if (Uri.TryCreate(e.LinkText, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                Process.Start(e.LinkText);
            }
        }

        private void toolStripMenuItemWatch_Click(object sender, EventArgs e)
        {
            int state;
            byte[] packet;

            if (listBoxMember.SelectedIndex == -1)
            {
                return;
            }

            state = (int)MemberList[0].STATE;
            packet = new byte[3];
            // Spectating can start only from state 0 or 1, which map to 3 or 4. In any other
            // state, this item stops spectating.
            if (state == 0 || state == 1)
            {
                if (state == 0)
                {
                    ChangeState((byte)3);
                }
                if (state == 1)
                {
                    ChangeState((byte)4);
                }

                WatchTarget = MemberList[listBoxMember.SelectedIndex].IP_EP;
                TargetID = MemberList[listBoxMember.SelectedIndex].ID;
                WatchFrame = 0u;

                // Message 27 carries the local member's ID in bytes 1 to 2 and asks the target to
                // start sending.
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

        private void toolStripMenuItemPing_Click(object sender, EventArgs e)
        {
            byte[] array;
            byte[] array2;

            if (listBoxMember.SelectedIndex == -1)
            {
                return;
            }

            int num = listBoxMember.SelectedIndex;
            array = new byte[1];
            array2 = array;
            // The send time is kept in milliseconds from timeGetTime. Only one ping is timed at a
            // time, so a second click replaces the start time.
            Ping = Module1.timeGetTime();
            UDP.BeginSend(array2, 1, MemberList[num].IP_EP, new AsyncCallback(SendPackets), UDP);
        }

        private void contextMenuStripMember_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (listBoxMember.SelectedIndex == -1)
            {
                toolStripMenuItemVS.Enabled = false;
                toolStripMenuItemWatch.Enabled = false;
                toolStripMenuItemPing.Enabled = false;
                return;
            }

            int num = (int)MemberList[listBoxMember.SelectedIndex].STATE;
            toolStripMenuItemVS.Enabled = false;
            toolStripMenuItemWatch.Enabled = true;
            toolStripMenuItemPing.Enabled = true;

            // Challenge is enabled only when both sides are in state 0, but in comment-only view
            // it is always enabled.
            if ((num == 0 && MemberList[0].STATE == 0u) || ListView == MainForm.LIST_VIEW.LIST_COMMENT_ONLY)
            {
                toolStripMenuItemVS.Enabled = true;
            }

            // Row 0 is the local player: it cannot be pinged, and Spectate stays enabled only in
            // states 3 and 4, where it acts as stop.
            if (listBoxMember.SelectedIndex == 0)
            {
                switch (num)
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

        private void MainForm_DragEnter(object sender, DragEventArgs e)
        {
            FileVersionInfo fileVersionInfo;
            string extension;
            string[] array = null;
            extension = null;
            fileVersionInfo = null;

            e.Effect = DragDropEffects.None;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                array = (string[])e.Data.GetData(DataFormats.FileDrop, false);
                // Only the first dropped file is checked.
                extension = Path.GetExtension(array[0]).ToLower();

                if (extension == ".mtr")
                {
                    e.Effect = DragDropEffects.All;
                }
                // An executable is accepted only when its FileDescription matches one of the two
                // listed strings.
                if (extension == ".exe")
                {
                    fileVersionInfo = FileVersionInfo.GetVersionInfo(array[0]);
                    if (fileVersionInfo.FileDescription == "２Ｄ格闘ツクール2nd." || fileVersionInfo.FileDescription == "２Ｄ格闘ツクール９５")
                    {
                        e.Effect = DragDropEffects.All;
                    }
                }
            }
        }
    }
}
