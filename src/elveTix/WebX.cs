/*
 * This is a Windows Forms tray application that moves data between Modbus field devices and a
 * MySQL database. It reads device and variable definitions from the database, then gives each
 * serial port or IP address its own background thread. Each thread polls registers at a
 * per-variable interval, converts them to text, evaluates alarm limits and stores the results. A
 * main background thread, started from the constructor, keeps the database connected, rebuilds the
 * whole bus/device map when the database reports a configuration change, and passes single write
 * requests to the matching bus through its wrVar, wrBuf and wrDevAddr fields. Separately, a
 * one-shot timer compares version codes in a local and a downloaded ini file and can hand control
 * to an external upgrade executable.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Data;
using System.Windows.Forms;
using System.IO.Ports;
using ModbusLib;
using ModbusLib.Protocols;
using MySql.Data.MySqlClient;
using System.Threading;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using melvaVio;
using Microsoft.Win32;

namespace elveTix
{
    /// <summary>
    /// The form is also registered as a message filter in notify_Init, so PreFilterMessage sees
    /// messages for the whole application before normal dispatch.
    /// </summary>
    public class WebX : Form, IMessageFilter
    {
        /// <summary>
        /// The window title is TITLE_NAME followed by SW_VER_NAME, set in the constructor.
        /// </summary>
        private const string TITLE_NAME = "设备云X  V";
        private const string SW_VER_NAME = "1.1";
        private const string INI_VER_SECTION = "VERSION";
        private const string APP_VERCODE_KEY = "AppVerCode";
        private const string UPGRADE_VERCODE_KEY = "UpgradeVerCode";
        private const string UPGRADE_VERNAME_KEY = "UpgradeVerName";
        /// <summary>
        /// Compared with the Status of each Modbus response; only this value counts as success in
        /// the read and write helpers.
        /// </summary>
        private const int RESPONSE_ACK = 3;
        /// <summary>
        /// Captured once when the class loads. Every ini, executable and download path in the
        /// upgrade logic is built by appending a file name to it.
        /// </summary>
        private static string mRunDir = Environment.CurrentDirectory + "\\";
        private static string mUpgradeExeUrl = "http://updates.example/pcTools/upgrade/"; 
        private static string mAppUrl = "http://updates.example/pcTools/WebX/";//update file place
        private static string mUpgradeName = "upgrade.exe";
        private static string mAppName = "WebX.exe";
        /// <summary>
        /// mIniName is the local config holding the installed version codes. mIniName_ receives the
        /// downloaded copy that is compared against it.
        /// </summary>
        private static string mIniName = "config.ini";
        private static string mIniName_ = "config_.ini";
        
        /// <summary>
        /// Win32 ini writer used by writeIntValue and writeStringValue; the return value is
        /// ignored.
        /// </summary>
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section,
                string key, string val, string filePath);
        /// <summary>
        /// Created with the run directory so downloads land next to the ini files read in
        /// timerCheckVer_Tick.
        /// </summary>
        private Upgrade mUpgrade = new Upgrade(mRunDir);

        /// <summary>
        /// Two overloads of the Win32 ini reader. Only the StringBuilder form is called, with a
        /// 20-character buffer.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section,
                string key, string defVal, StringBuilder retVal,
                int size, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section,
                string key, string defVal, Byte[] retVal,
                int size, string filePath);
        /// <summary>
        /// Logging flag checked first in appendLog. While it is false, every log line from any
        /// thread is dropped.
        /// </summary>
        private bool m_loging;
        
        private IContainer components;
        private TextBox logs;
        private NotifyIcon notifyIcon1;
        private Button btnStopLog;
        private Button btnStartLog;
        private Button btnExit;
        private System.Windows.Forms.Timer timerCheckVer;
        private GroupBox groupBox1;
        private Label label2;
        private Label label1;
        private Button btn_set;
        private TextBox retry_num;
        private TextBox time_out;

        /// <summary>
        /// Signature used to re-post appendLog onto the UI thread with BeginInvoke.
        /// </summary>
        public delegate void AppendLogDelegate(string log);
        /// <summary>
        /// Target table names indexed by the numeric value of a variable's VarType_en when a read
        /// value is stored.
        /// </summary>
        private static string[] mTableName = { "mem_bit", "mem_byte", "mem_short", "mem_ushort", "mem_long", "mem_float", "mem_string" };
        mySql mMySql;
        /// <summary>
        /// Background thread running Data_MainThread for the life of the process.
        /// </summary>
        Thread mDataMainThread;
        /// <summary>
        /// Stop flag polled by every transport thread between devices, between variables and on
        /// each loop pass. Data_StopTransThread raises it and then lowers it again.
        /// </summary>
        bool mTransThreadEnd = false;
        /// <summary>
        /// Set when the database reports a configuration change; Data_UpdateData rebuilds all buses
        /// while it is true.
        /// </summary>
        bool mDataChanged = false;
        /// <summary>
        /// TickCount of the last configuration check, used for the 30-second check interval.
        /// </summary>
        int mLastCheckTime = 0;
        /// <summary>
        /// One transport thread per bus, keyed like mBusMap by COM name or IP address.
        /// </summary>
        Dictionary<string, Thread> mTransThreads;
        /// <summary>
        /// Buses keyed by COM name for RTU devices and by IP address otherwise. Devices sharing a
        /// key share one connection and one thread.
        /// </summary>
        Dictionary<string, BusInfo> mBusMap;
        /// <summary>
        /// Latency and retry count applied to the port client before every Modbus command. They are
        /// changed from the UI and read by the transport threads.
        /// </summary>
        int mTimeOut;
        int mRetries;
        private CheckBox auto_run;

        /// <summary>
        /// Startup order: build controls, hook the tray menu and message filter, reflect the
        /// registry autostart state in the checkbox, then start the data thread.
        /// </summary>
        public WebX()
        {
            InitializeComponent();
            this.Text = TITLE_NAME + SW_VER_NAME;
            notify_Init();
            m_loging = false;
            btnStopLog.Enabled = m_loging;
            // The checkbox mirrors whether the Run key already holds an entry named after this
            // executable.
            auto_run.Checked = ReadRegistry();
            Data_Init();     
        }

        /// <summary>
        /// Windows Forms reads this property when it creates the native window, so the added bit
        /// applies to each handle the form gets.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // ORs one extra bit into the extended window style on top of the base style.
                cp.ExStyle |= 0x02000000;
                return cp;
            }
        }

        private void WebX_Load(object sender, EventArgs e)
        {      
        }

        /// <summary>
        /// Closes and disposes the form, then ends the message loop. The data, transport and
        /// download-free threads are all background threads, so they do not keep the process alive.
        /// </summary>
        private void appExit()
        {
            this.Close();
            this.Dispose(true);
            Application.Exit();
        }

        /// <summary>
        /// Turns a user close into hide-to-tray. Closes for any other reason, such as
        /// Application.Exit, are allowed to proceed.
        /// </summary>
        private void WebX_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                WindowState = FormWindowState.Minimized;
                notifyIcon1.Visible = true;
                this.Hide();
            }
        }

        private void btnStopLog_Click(object sender, EventArgs e)
        {
            m_loging = false;
            btnStopLog.Enabled = m_loging;
            btnStartLog.Enabled = !m_loging;
        }

        private void btnStartLog_Click(object sender, EventArgs e)
        {
            m_loging = true;
            btnStartLog.Enabled = !m_loging;
            btnStopLog.Enabled = m_loging;
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            appExit();
        }

        /// <summary>
        /// Callable from any thread. Transport threads reach it through connect, read and write
        /// logging and through the driver's TX/RX events.
        /// </summary>
        private void appendLog(string log)
        {
            if (!m_loging)
                return;
            // Calls from worker threads are re-posted asynchronously to the UI thread, which then
            // runs this same method with InvokeRequired false.
            if (this.InvokeRequired)
            {
                AppendLogDelegate d = new AppendLogDelegate(appendLog);
                this.BeginInvoke(d, new object[] { log });
            }
            else
            {
                DateTime now = DateTime.Now;
                string message = "[" + now.ToLongTimeString() + "]: " + log + "\r\n";
                logs.Text += message;
                logs.SelectionStart = logs.TextLength;
                logs.ScrollToCaret();
                // The log box is emptied once it reaches 10200 characters, so the shown history
                // never grows past about that size.
                if (logs.TextLength >= 10200)
                {
                    logs.Clear();
                }
            }
        }

        /// <summary>
        /// Hooked to the driver's incoming-data event in the connect methods. Each byte becomes two
        /// lowercase hex digits plus a space, so bytes 0x0A and 0x1B log as "RX: 0a 1b ".
        /// </summary>
        private void driverIncommingData(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 2);
            foreach (byte i in data)
            {
                sb.AppendFormat("{0:x2} ", i);
            }
            appendLog(string.Format("RX: {0}", sb));
        }

        /// <summary>
        /// Outgoing-frame counterpart of driverIncommingData, using the same hex format with a "TX"
        /// prefix.
        /// </summary>
        private void driverOutgoingData(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 2);
            foreach (byte i in data)
            {
                sb.AppendFormat("{0:x2} ", i);
            }
            appendLog(string.Format("TX: {0}", sb));
        }

        /// <summary>
        /// The button works as a two-state toggle keyed on its caption. The first click unlocks
        /// both fields and changes the caption. The second click validates the fields, stores the
        /// values and locks the fields again.
        /// </summary>
        private void btn_set_Click(object sender, EventArgs e)
        {
            if(btn_set.Text.Equals("设置"))
            {
                time_out.Enabled = true;
                retry_num.Enabled = true;
                btn_set.Text = "生效";
                return;
            }
            // Empty fields keep the edit state open and show a message instead of applying.
            if (time_out.Text.Length == 0 || retry_num.Text.Length == 0)
            {
                MessageBox.Show("信息不能为空", "提示", MessageBoxButtons.OK);
                return;
            }
            time_out.Enabled = false;
            retry_num.Enabled = false;
            // New values take effect on the next Modbus command, because the transport threads
            // copy mTimeOut and mRetries into the port client before each command.
            mTimeOut = int.Parse(time_out.Text);
            mRetries = int.Parse(retry_num.Text);
            btn_set.Text = "设置";
        }

        /// <summary>
        /// Accepts only numeric characters and backspace. With MaxLength 4 this keeps the timeout
        /// to at most four digits.
        /// </summary>
        private void time_out_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!char.IsNumber(e.KeyChar) && e.KeyChar != (char)Keys.Back)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same filter as the timeout field, but '0' is also rejected. With MaxLength 1 this limits
        /// retries to a single digit from 1 to 9.
        /// </summary>
        private void retry_num_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!char.IsNumber(e.KeyChar) && e.KeyChar != (char)Keys.Back)
            {
                e.Handled = true;
            }
            else if (e.KeyChar == '0')
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// The checkbox is set to WriteRegistry's result, so a failed registry change leaves it
        /// unchecked.
        /// </summary>
        private void checkBox_auto_run_Click(object sender, EventArgs e)
        {
            auto_run.Checked = WriteRegistry(auto_run.Checked);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The version-check timer is created enabled with a 1000 ms interval, so
        /// the update check runs about one second after the form is built. The timeout and retry
        /// boxes start disabled, with default texts matching the values set in Data_Init.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WebX));
            this.logs = new System.Windows.Forms.TextBox();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.btnStopLog = new System.Windows.Forms.Button();
            this.btnStartLog = new System.Windows.Forms.Button();
            this.btnExit = new System.Windows.Forms.Button();
            this.timerCheckVer = new System.Windows.Forms.Timer(this.components);
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.btn_set = new System.Windows.Forms.Button();
            this.retry_num = new System.Windows.Forms.TextBox();
            this.time_out = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.auto_run = new System.Windows.Forms.CheckBox();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // logs
            // 
            this.logs.AcceptsReturn = true;
            this.logs.AcceptsTab = true;
            this.logs.Location = new System.Drawing.Point(16, 100);
            this.logs.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.logs.MaxLength = 10240;
            this.logs.Multiline = true;
            this.logs.Name = "logs";
            this.logs.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.logs.Size = new System.Drawing.Size(536, 343);
            this.logs.TabIndex = 0;
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "双击打开";
            this.notifyIcon1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseDoubleClick);
            // 
            // btnStopLog
            // 
            this.btnStopLog.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btnStopLog.Location = new System.Drawing.Point(209, 448);
            this.btnStopLog.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnStopLog.Name = "btnStopLog";
            this.btnStopLog.Size = new System.Drawing.Size(67, 31);
            this.btnStopLog.TabIndex = 1;
            this.btnStopLog.Text = "暂停记录";
            this.btnStopLog.UseVisualStyleBackColor = true;
            this.btnStopLog.Click += new System.EventHandler(this.btnStopLog_Click);
            // 
            // btnStartLog
            // 
            this.btnStartLog.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btnStartLog.Location = new System.Drawing.Point(293, 448);
            this.btnStartLog.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnStartLog.Name = "btnStartLog";
            this.btnStartLog.Size = new System.Drawing.Size(67, 31);
            this.btnStartLog.TabIndex = 2;
            this.btnStartLog.Text = "开始记录";
            this.btnStartLog.UseVisualStyleBackColor = true;
            this.btnStartLog.Click += new System.EventHandler(this.btnStartLog_Click);
            // 
            // btnExit
            // 
            this.btnExit.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btnExit.Location = new System.Drawing.Point(485, 28);
            this.btnExit.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(67, 36);
            this.btnExit.TabIndex = 3;
            this.btnExit.Text = "退出";
            this.btnExit.UseVisualStyleBackColor = true;
            this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
            // 
            // timerCheckVer
            // 
            this.timerCheckVer.Enabled = true;
            this.timerCheckVer.Interval = 1000;
            this.timerCheckVer.Tick += new System.EventHandler(this.timerCheckVer_Tick);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btn_set);
            this.groupBox1.Controls.Add(this.retry_num);
            this.groupBox1.Controls.Add(this.time_out);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(17, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(282, 80);
            this.groupBox1.TabIndex = 4;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "参数";
            // 
            // btn_set
            // 
            this.btn_set.Location = new System.Drawing.Point(172, 30);
            this.btn_set.Name = "btn_set";
            this.btn_set.Size = new System.Drawing.Size(67, 40);
            this.btn_set.TabIndex = 4;
            this.btn_set.Text = "设置";
            this.btn_set.UseVisualStyleBackColor = true;
            this.btn_set.Click += new System.EventHandler(this.btn_set_Click);
            // 
            // retry_num
            // 
            this.retry_num.Enabled = false;
            this.retry_num.Location = new System.Drawing.Point(95, 51);
            this.retry_num.MaxLength = 1;
            this.retry_num.Name = "retry_num";
            this.retry_num.Size = new System.Drawing.Size(57, 23);
            this.retry_num.TabIndex = 3;
            this.retry_num.Text = "3";
            this.retry_num.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.retry_num_KeyPress);
            // 
            // time_out
            // 
            this.time_out.Enabled = false;
            this.time_out.Location = new System.Drawing.Point(95, 23);
            this.time_out.MaxLength = 4;
            this.time_out.Name = "time_out";
            this.time_out.Size = new System.Drawing.Size(57, 23);
            this.time_out.TabIndex = 2;
            this.time_out.Text = "1000";
            this.time_out.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.time_out_KeyPress);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(25, 54);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(68, 17);
            this.label2.TabIndex = 1;
            this.label2.Text = "尝试次数：";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(17, 26);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(76, 17);
            this.label1.TabIndex = 0;
            this.label1.Text = "超时(毫秒)：";
            // 
            // auto_run
            // 
            this.auto_run.AutoSize = true;
            this.auto_run.Location = new System.Drawing.Point(330, 43);
            this.auto_run.Name = "auto_run";
            this.auto_run.Size = new System.Drawing.Size(99, 21);
            this.auto_run.TabIndex = 5;
            this.auto_run.Text = "开机自动启动";
            this.auto_run.UseVisualStyleBackColor = true;
            this.auto_run.Click += new System.EventHandler(this.checkBox_auto_run_Click);
            // 
            // WebX
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(570, 483);
            this.Controls.Add(this.auto_run);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.btnExit);
            this.Controls.Add(this.btnStartLog);
            this.Controls.Add(this.btnStopLog);
            this.Controls.Add(this.logs);
            this.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.Name = "WebX";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.WebX_FormClosing);
            this.Load += new System.EventHandler(this.WebX_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// Hands off to the external upgrade executable and then shuts this application down.
        /// </summary>
        private void StartUpgradeProcess()
        {
            // The upgrade program receives the update URL, the application name and both ini names
            // in one argument, joined by '|' characters.
            string arg = mAppUrl + "|" + mAppName + "|" + mIniName + "|" + mIniName_;
            Process.Start(mRunDir + mUpgradeName, arg);
            appExit();
        }

        /// <summary>
        /// Runs once: the timer stops itself first, so the check never repeats even if the download
        /// or the comparison is slow.
        /// </summary>
        private void timerCheckVer_Tick(object sender, EventArgs e)
        {
            timerCheckVer.Stop();
            // The rest of the check runs only when mUpgrade.downloadFile reports success for the
            // remote config.
            if (mUpgrade.downloadFile(mAppUrl, mIniName, mIniName_))
            {
                // When there is no local config yet, the downloaded one is copied in, so the
                // versions compare equal and no upgrade is triggered on this run.
                if (!File.Exists(mRunDir + mIniName))
                {
                    File.Copy(mRunDir + mIniName_, mRunDir  + mIniName, true);
                }
                // The upgrade tool's own version is compared first. If the remote version is
                // higher and the new upgrade.exe downloads, its code and name are recorded in the
                // local ini.
                int uVer = readIntValue(INI_VER_SECTION, UPGRADE_VERCODE_KEY, mRunDir + mIniName);
                int uVer_ = readIntValue(INI_VER_SECTION, UPGRADE_VERCODE_KEY, mRunDir + mIniName_);
                if (uVer < uVer_ && mUpgrade.downloadFile(mUpgradeExeUrl, mUpgradeName, mUpgradeName))
                {
                    writeIntValue(INI_VER_SECTION, UPGRADE_VERCODE_KEY, uVer_, mRunDir + mIniName);
                    writeStringValue(INI_VER_SECTION, UPGRADE_VERNAME_KEY, readStringValue(INI_VER_SECTION, UPGRADE_VERNAME_KEY, mRunDir + mIniName_), mRunDir + mIniName);
                }
                // The application version is compared last. A higher remote AppVerCode launches
                // the upgrader, which then exits this process.
                int verCode = readIntValue(INI_VER_SECTION, APP_VERCODE_KEY, mRunDir + mIniName);
                int verCode_ = readIntValue(INI_VER_SECTION, APP_VERCODE_KEY, mRunDir + mIniName_);
                if (verCode < verCode_)
                {
                    StartUpgradeProcess();
                }
            }
        }

        /// <summary>
        /// Reads up to 20 characters from the ini file. A missing key leaves the buffer empty, and
        /// Int32.Parse then throws.
        /// </summary>
        private int readIntValue(string section, string key, string filePath)
        {
            StringBuilder result = new StringBuilder(20);
            GetPrivateProfileString(section, key, "", result, 20, filePath);
            return Int32.Parse(result.ToString());
        }

        private void writeIntValue(string section, string key, int value, string filePath)
        {
            WritePrivateProfileString(section, key, value.ToString(), filePath);
        }

        /// <summary>
        /// String version of readIntValue with the same 20-character limit; a missing key yields an
        /// empty string.
        /// </summary>
        private string readStringValue(string section, string key, string filePath)
        {
            StringBuilder result = new StringBuilder(20);
            GetPrivateProfileString(section, key, "", result, 20, filePath);
            return result.ToString();
        }

        private void writeStringValue(string section, string key, string value, string filePath)
        {
            WritePrivateProfileString(section, key, value, filePath);
        }

        /// <summary>
        /// Runs for every message posted to the application's message loop. Returning true consumes
        /// the message.
        /// </summary>
        public bool PreFilterMessage(ref Message msg)
        {
            // On this message number a minimized window is restored from the tray. The message is
            // consumed whether or not the window was minimized.
            if (msg.Msg == 0xB0B0)
            {
                if (WindowState == FormWindowState.Minimized)
                {
                    notifyIcon1.Visible = false;
                    this.Show();
                    WindowState = FormWindowState.Normal;
                    this.Focus();
                }
                return true;
            }
            return false;
        }

        public void notify_Show(Object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized)
            {
                notifyIcon1.Visible = false;
                this.Show();
                WindowState = FormWindowState.Normal;
                this.Focus();
            }
        }

        public void notify_Exit(Object sender, EventArgs e)
        {
            appExit();
        }

        /// <summary>
        /// Registers the form as an application message filter and gives the tray icon a two-item
        /// context menu.
        /// </summary>
        private void notify_Init()
        {
            Application.AddMessageFilter(this);
            MenuItem[] notifyItems = new MenuItem[] { 
                new MenuItem{Text=" 打 开"},
                new MenuItem {Text = " 退 出", DefaultItem = true}
            };
            // The first item restores the window and the second exits the application.
            notifyItems[0].Click += notify_Show;
            notifyItems[1].Click += notify_Exit;
            ContextMenu notifyMenu = new ContextMenu(notifyItems);
            notifyIcon1.ContextMenu = notifyMenu;
        }

        /// <summary>
        /// Double-clicking the tray icon restores the window even if it is not minimized, unlike
        /// notify_Show, which checks the window state first.
        /// </summary>
        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            notifyIcon1.Visible = false;
            this.Show();
            WindowState = FormWindowState.Normal;
            this.Focus();
        }
        /// <summary>
        /// Sets defaults that match the designer texts of the timeout and retry boxes, then starts
        /// the main data thread. The thread builds all buses itself on its first pass.
        /// </summary>
        private void Data_Init()
        {
            mMySql = new mySql();
            mTransThreads = new Dictionary<string, Thread>();
            mBusMap = new Dictionary<string, BusInfo>();
            mTimeOut = 1000;
            mRetries = 3;
            mTransThreadEnd = false;
            mDataMainThread = new Thread(Data_MainThread);
            mDataMainThread.IsBackground = true;
            mDataMainThread.Start();
        }

        /// <summary>
        /// Must complete before Data_ReleaseData so that no transport thread is still using a port
        /// or driver when they are closed and nulled.
        /// </summary>
        private void Data_StopTransThread()
        {
            // Each transport thread notices the flag between variables or at its next loop pass.
            // The wait is therefore at most one in-flight command plus its 500 ms sleep.
            mTransThreadEnd = true;
            foreach (Thread t in mTransThreads.Values)
            {
                while (t.IsAlive)
                    Thread.Sleep(10);
            }
            // The flag is lowered again so the threads started by the next Data_StartThread do not
            // exit immediately.
            mTransThreadEnd = false;
            mTransThreads.Clear();
        }

        /// <summary>
        /// Closes and drops every serial port and socket, clears each bus's device list, then
        /// empties the bus map.
        /// </summary>
        private void Data_ReleaseData()
        {
            foreach (BusInfo info in mBusMap.Values)
            {
                
                if (info.uart != null)
                {
                    info.uart.Close();
                    info.uart.Dispose();
                    info.uart = null;
                }
                if(info.socket != null)
                {
                    info.socket.Close();
                    info.socket.Dispose();
                    info.socket = null;
                }
                info.portClient = null;
                info.driver = null;
                info.devMap.Clear();
            }
            mBusMap.Clear();
        }

        /// <summary>
        /// The caller sizes the array to the row count, and rows are filled in table order.
        /// </summary>
        private void Data_BuildVarInfo(ref VarInfo[] variable, DataTable daTable)
        {
            int i = 0;
            foreach (DataRow row in daTable.Rows)
            {
                variable[i] = new VarInfo();
                variable[i].varId = row["variable_id"].ToString();
                variable[i].isAlarm = false;
                variable[i].varType = (VarType_en)(byte.Parse(row["type"].ToString()));
                
                // reg_addr is stored as hexadecimal text. For example, "40010" becomes 0x40010:
                // the upper part (4) picks the function code and the low 16 bits give the offset.
                int regAddr = Convert.ToInt32(row["reg_addr"].ToString(), 16);

                variable[i].funcCode = Modbus_GetFuncCode(regAddr, true);
                
                variable[i].addrOffset = Modbus_GetAddrOffset(regAddr);
                
                // The register count depends only on the type: 1 for bit, byte and 16-bit values,
                // 2 for long and float, 64 for string.
                variable[i].regNum = Modbus_GetRegNum(variable[i].varType);
                
                variable[i].frequency = int.Parse(row["frequency"].ToString());
              
                variable[i].factor = float.Parse(row["factor"].ToString());
                variable[i].ioAlarmType = (IOAlarmType_en)(byte.Parse(row["io_alarm_type"].ToString()));
                variable[i].hiAlarmEn = byte.Parse(row["hi_alarm_en"].ToString());
                variable[i].hiAlarmValue = row["hi_alarm_val"].ToString();
                variable[i].loAlarmEn = byte.Parse(row["lo_alarm_en"].ToString());
                variable[i].loAlarmValue = row["lo_alarm_val"].ToString();
                variable[i].alarmDeadEn = byte.Parse(row["alarm_dead_en"].ToString());
                variable[i].alarmDeadValue = row["alarm_dead_val"].ToString();
                // Starting the timestamp at now means each variable's first read comes one full
                // frequency interval, in milliseconds, after the rebuild.
                variable[i].lastUpdateTime = Environment.TickCount;
                ++i;
            }
        }

        /// <summary>
        /// Groups devices by bus key and loads each device's variables. A database failure on the
        /// device list leaves mBusMap empty until the next rebuild.
        /// </summary>
        private void Data_ReadData()
        {
            DataTable devTable, varTable;
            BusInfo bus;
            DevInfo dev;
            BusType_en busType;
            string key = "";
            if (mMySql.mySqlReadDevice(out devTable) == false)
            {
                appendLog("Error! Read Device failed!");
                return;
            }
            foreach (DataRow devRow in devTable.Rows)
            {
                bus = new BusInfo();

                // The bus key is the COM name for RTU devices and the IP address for every other
                // interface type.
                busType = (BusType_en)byte.Parse(devRow["interface_type"].ToString());
                if (busType == BusType_en.Rtu)
                {
                    key = devRow["com_name"].ToString();
                }
                else
                {
                    key = devRow["ip"].ToString();
                }
                // When the key is already present, the device joins that bus and the newly created
                // BusInfo is discarded. Bus settings therefore come from the first device row with
                // that key.
                if (mBusMap.ContainsKey(key))
                {
                    bus = mBusMap[key];
                }
                else
                {
                    bus.busType = (BusType_en)byte.Parse(devRow["interface_type"].ToString());
                    bus.busState = BusState_en.Disconnected;
                    bus.driver = null;
                    bus.portClient = null;
                    bus.uart = null;
                    bus.comName = devRow["com_name"].ToString();
                    bus.socket = null;
                    bus.ip = devRow["ip"].ToString();
                    bus.port = int.Parse(devRow["port"].ToString());
                    bus.transId = 0;
                    // The 64-entry buffers match the 64 registers of a string variable, the
                    // largest read or write.
                    bus.respBuf = new ushort[64];
                    bus.wrBuf = new ushort[64];
                    // 255 marks "no pending write"; Data_HandleWrite checks for it.
                    bus.wrDevAddr = 255;
                    bus.wrVar = null;
                    mBusMap.Add(key, bus);
                }

                dev = new DevInfo();
                dev.devId = devRow["device_id"].ToString();
                dev.devAddr = byte.Parse(devRow["address"].ToString());
                if (mMySql.mySqlReadVariable(dev.devId, out varTable))
                {
                    // If reading the variables fails, the device is kept with no variables, so it
                    // is addressed but never polled.
                    dev.varInfo = new VarInfo[varTable.Rows.Count];
                    Data_BuildVarInfo(ref dev.varInfo, varTable);
                }
                else
                {
                    dev.varInfo = new VarInfo[0];
                    appendLog("Error! Read variable failed!");
                }
                // Dictionary.Add throws if two rows on the same bus share a device_id.
                bus.devMap.Add(dev.devId, dev);
            }
        }

        /// <summary>
        /// Starts one background transport thread per bus key. The key is passed as the thread
        /// parameter so the thread can look up its bus.
        /// </summary>
        private void Data_StartThread()
        {
            Thread thread;
            foreach (string name in mBusMap.Keys)
            {
                thread = new Thread(Data_TransThread);
                thread.IsBackground = true;
                thread.Start(name);
                mTransThreads.Add(name, thread);
            }
        }

        /// <summary>
        /// Checks the database for configuration changes at most every 30 seconds. When a change is
        /// found, the transport layer is rebuilt in strict order: stop threads, release ports,
        /// reload, restart.
        /// </summary>
        private void Data_UpdateData()
        {
            // Math.Abs keeps the interval test working when the TickCount difference comes out
            // negative.
            if (mDataChanged == false && Math.Abs(Environment.TickCount - mLastCheckTime) >= 30000)
            {
                mDataChanged = mMySql.mySqlIsConfigUpdate();
                mLastCheckTime = Environment.TickCount;
                appendLog(string.Format("Update config:{0}", mDataChanged));

            }
            // Data_MainThread sets mDataChanged to true before its first pass, so the first call
            // here builds everything without waiting 30 seconds.
            if (mDataChanged == true)
            {
                Data_StopTransThread();
                Data_ReleaseData();
                Data_ReadData();
                Data_StartThread();
                mDataChanged = false;
                mLastCheckTime = Environment.TickCount;
            }
        }

        /// <summary>
        /// Turns one pending write row from the database into a request on the bus that owns the
        /// target device.
        /// </summary>
        private void Data_GetWriteVar()
        {
            DataTable daTable;
            string devId;
            int regAddr = 0;
            string valueStr = "";
            if (mMySql.mySqlGetWriteInfo(out daTable) == false)
                return;
            if (daTable.Rows.Count <= 0)
                return;
            // Only the first returned row is handled on each 500 ms pass of the main loop.
            DataRow row = daTable.Rows[0];
            devId = row["device_id"].ToString();
            // The first bus whose device list contains the device id receives the request, and the
            // search stops there.
            foreach (BusInfo info in mBusMap.Values)
            {
                if (info.devMap.ContainsKey(devId))
                {
                    regAddr = Convert.ToInt32(row["reg_addr"].ToString(), 16);
                    valueStr = row["value"].ToString();
                    info.wrVar = new VarInfo();
                    info.wrVar.varId = row["var_id"].ToString();
                    info.wrVar.varType = (VarType_en)(byte.Parse(row["var_type"].ToString()));
                    info.wrVar.funcCode = Modbus_GetFuncCode(regAddr, false);
                    info.wrVar.addrOffset = Modbus_GetAddrOffset(regAddr);
                    // The value text is encoded into the bus's wrBuf, and the returned register
                    // count becomes the command's Count.
                    info.wrVar.regNum = Modbus_FillValue(info.wrVar.varType, valueStr, ref info.wrBuf);
                    // A zero count, from an unparsable value or an unknown type, skips setting
                    // wrDevAddr, so this request never starts a write.
                    if (info.wrVar.regNum <= 0)
                        break;
                    // wrDevAddr is assigned last because the transport thread treats any value
                    // other than 255 as a ready write. wrVar and wrBuf must already be filled at
                    // that point.
                    info.wrDevAddr = info.devMap[devId].devAddr;                    
                    break;
                }
            }
        }
  
        /// <summary>
        /// The loop never ends; it stops only with the process, since the thread is a background
        /// thread.
        /// </summary>
        public void Data_MainThread()
        {
            mDataChanged = true;
            mLastCheckTime = Environment.TickCount;
            while(true)
            {
                System.Threading.Thread.Sleep(500);
                // While the database is disconnected, each pass only tries to reconnect.
                // Configuration checks and writes wait until the connection is back.
                if(mMySql.mySqlIsConnected() == false)
                {
                    mMySql.mySqlConnect();
                    continue;
                }

                Data_UpdateData();
 
                Data_GetWriteVar();

            }
        }

        /// <summary>
        /// Opens the named port at fixed settings: 115200 baud, no parity, 8 data bits, one stop
        /// bit. Any exception is logged and reported as false, leaving the bus disconnected.
        /// </summary>
        private bool Data_RtuConnect(BusInfo bus)
        {
            try
            {
                bus.uart = new SerialPort(bus.comName, 115200, System.IO.Ports.Parity.None, 8, StopBits.One);
                bus.uart.Open();
                bus.portClient = bus.uart.GetClient();
                // Address 1 is only a starting value; Data_HandleWrite and Data_ModbusRead set the
                // device address before each command.
                bus.driver = new ModbusClient(new ModbusRtuCodec()) { Address = 1 };
                
                bus.driver.OutgoingData += driverOutgoingData;
                bus.driver.IncommingData += driverIncommingData;
                
                appendLog(string.Format("RTU connect succeeded: com:{0}", bus.comName));
                return true;
            }
            catch (Exception)
            {
                appendLog(string.Format("RTU connect failed: com:{0}", bus.comName));
                return false;
            }
        }

        private void Data_RtuDisconnect(BusInfo bus)
        {
            if (bus.uart != null)
            {
                bus.uart.Close();
                bus.uart.Dispose();
                bus.uart = null;
            }
            bus.portClient = null;
            bus.driver = null;
            bus.busState = BusState_en.Disconnected;

            appendLog(string.Format("RTU disconnect: com:{0}", bus.comName));
        }

        /// <summary>
        /// Connects a TCP socket to the bus IP and port with 2-second send and receive timeouts. An
        /// invalid IP string or a refused connection lands in the catch and returns false.
        /// </summary>
        private bool Data_TcpConnect(BusInfo bus)
        {
            try
            {
                bus.socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                bus.socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
                bus.socket.SendTimeout = 2000;
                bus.socket.ReceiveTimeout = 2000;
                bus.socket.Connect(new IPEndPoint(IPAddress.Parse(bus.ip), bus.port));
                bus.portClient = bus.socket.GetClient();
                bus.driver = new ModbusClient(new ModbusTcpCodec()) { Address = 1 };
                bus.driver.OutgoingData += driverOutgoingData;
                bus.driver.IncommingData += driverIncommingData;

                appendLog(string.Format("TCP connect succeeded: ip:{0}", bus.ip));
                return true;
            }
            catch (Exception)
            {
                // The half-built socket is closed when the connection fails.
                if (bus.socket != null)
                    bus.socket.Close();
                appendLog(string.Format("TCP connect failed: ip:{0}", bus.ip));
                return false;
            }
        }

        private void Data_TcpDisconnect(BusInfo bus)
        {
            if (bus.socket != null)
            {
                bus.socket.Close();
                bus.socket.Dispose();
                bus.socket = null;
            }
            bus.portClient = null;
            bus.driver = null;
            bus.busState = BusState_en.Disconnected;

            appendLog(string.Format("TCP disconnect: ip:{0}", bus.ip));
        }

        /// <summary>
        /// Only a disconnected bus is connected. A failed attempt leaves it disconnected, so it is
        /// retried on the thread's next 500 ms pass.
        /// </summary>
        private void Data_ConnectDevice(BusInfo bus)
        {
            if (bus.busState == BusState_en.Disconnected)
            {
                if (bus.busType == BusType_en.Rtu)
                {
                    if (Data_RtuConnect(bus))
                    {
                        bus.busState = BusState_en.Connected;
                        // The connect time starts the 60-second lifetime checked by
                        // Data_DisconnectDevice.
                        bus.lastConnectedTime = Environment.TickCount;
                    }
                }
                else if (bus.busType == BusType_en.Eth)
                {
                    if (Data_TcpConnect(bus))
                    {
                        bus.busState = BusState_en.Connected;
                        bus.lastConnectedTime = Environment.TickCount;
                    }
                }
            }
        }

        /// <summary>
        /// Sends one write built from the bus's shared wrBuf. Failures and exceptions are logged
        /// and return false rather than propagating.
        /// </summary>
        private bool Data_ExecuteWriteCommand(BusInfo bus, VarInfo var)
        {
            bool ret = false;
            try
            {
                // TransId increments on every command sent on this bus, whether it is a read or a
                // write.
                ModbusCommand cmd = new ModbusCommand(var.funcCode)
                {
                    Offset = var.addrOffset,
                    Count = var.regNum,
                    TransId = bus.transId++,
                    Data = new ushort[var.regNum]
                };
                for (int i = 0; i < var.regNum; ++i)
                {
                    if (i > bus.wrBuf.Length)
                        break;
                    cmd.Data[i] = bus.wrBuf[i];
                }

                // The UI-set timeout and retry count are applied to the port client just before
                // execution.
                bus.portClient.Latency = mTimeOut;
                bus.portClient.Retries = mRetries;
                var response = bus.driver.ExecuteGeneric(bus.portClient, cmd);
                if (response.Status == RESPONSE_ACK)
                {
                    appendLog(string.Format("Write succeeded: Function code:{0}", var.funcCode));
                    ret = true;
                }
                else
                {
                    appendLog(string.Format("Failed to execute Write: Error code:{0}", response.Status));
                }
            }
            catch (Exception ex)
            {
                appendLog(ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Reads var.regNum registers. On success the command's Data array is copied into
        /// bus.respBuf for Modbus_GetValue.
        /// </summary>
        private bool Data_ExecuteReadCommand(BusInfo bus, VarInfo var)
        {
            bool ret = false;
            try
            {
                
                ModbusCommand cmd = new ModbusCommand(var.funcCode)
                {
                    Offset = var.addrOffset,
                    Count = var.regNum,
                    TransId = bus.transId++,
                };

                bus.portClient.Latency = mTimeOut;
                bus.portClient.Retries = mRetries;
                var rep = bus.driver.ExecuteGeneric(bus.portClient, cmd);
                if (rep.Status == RESPONSE_ACK)
                {
                    // respBuf is shared by every variable on the bus, so it is decoded right after
                    // this call, before the next read.
                    cmd.Data.CopyTo(bus.respBuf, 0);
                    appendLog(string.Format("Read succeeded: Function code:{0}.", var.funcCode));
                    ret = true;
                }
                else
                {
                    appendLog(string.Format("Failed to execute Read: Error code:{0}", rep.Status));
                }
            }
            catch (Exception ex)
            {
                appendLog(ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Runs at most one pending write per loop pass, and only while the bus is connected. If
        /// the bus is disconnected, the request waits.
        /// </summary>
        private void Data_HandleWrite(BusInfo bus)
        {
            if (bus.busState == BusState_en.Connected)
            {
                if (bus.wrDevAddr != 255)
                {
                    bus.driver.Address = bus.wrDevAddr;
                    Data_ExecuteWriteCommand(bus, bus.wrVar);
                    // The request is cleared whether or not the write succeeded, so a failed write
                    // is not retried.
                    bus.wrDevAddr = 255;
                    bus.wrVar = null;
                }
            }
        }

        /// <summary>
        /// Polls every due variable of every device on the bus, sets the alarm flag for each value
        /// it reads, and stores the value together with that flag.
        /// </summary>
        private void Data_ModbusRead(BusInfo bus)
        {
            string value = ""; //变量值
            if (bus.busState == BusState_en.Disconnected)
                return;
            foreach (DevInfo dev in bus.devMap.Values)
            {
                if (mTransThreadEnd == true)
                    break;
                // Each device's Modbus address is set once before its variables are read.
                bus.driver.Address = dev.devAddr;
                foreach (VarInfo var in dev.varInfo)
                {
                    if (mTransThreadEnd == true)
                        break;
                    // A variable is due when at least its frequency, in milliseconds, has passed
                    // since its last attempt.
                    if (Math.Abs(Environment.TickCount - var.lastUpdateTime) >= var.frequency)
                    {
                        if (Data_ExecuteReadCommand(bus, var) == true)
                        {
                            // Decodes the value as text and checks it against the alarm limits.
                            // The value and the alarm flag are then written to the table chosen by
                            // the variable's type.
                            value = Modbus_GetValue(bus.respBuf, var.varType, var.factor, var.addrOffset); //变量值
                            var.isAlarm = Modbus_CalcAlarm(var, value);
                            mMySql.mySqlWriteValue(mTableName[(int)var.varType], var.varId, value, var.isAlarm);
                        }
                        // The timestamp is updated even after a failed read, so a failure waits a
                        // full interval before the next attempt.
                        var.lastUpdateTime = Environment.TickCount;
                    }
                }
            }
        }

        /// <summary>
        /// Drops a connection 60 seconds after it was made, for both bus types. Data_ConnectDevice
        /// then reopens it on a later pass.
        /// </summary>
        private void Data_DisconnectDevice(BusInfo bus)
        {
            if (bus.busType == BusType_en.Rtu)
            {
                if (bus.busState == BusState_en.Connected)
                {
                    if (Math.Abs(Environment.TickCount - bus.lastConnectedTime) >= 60000)
                    {
                        Data_RtuDisconnect(bus);
                    }
                }
            }
            else if (bus.busState == BusState_en.Connected && Math.Abs(Environment.TickCount - bus.lastConnectedTime) >= 60000)
            {
                Data_TcpDisconnect(bus);
            }
        }

        /// <summary>
        /// One bus's worker loop. Each pass runs connect, pending write, due reads and lifetime
        /// check in that order, and only while the database is connected.
        /// </summary>
        public void Data_TransThread(object param)
        {
            string name = (string)param;
            BusInfo bus = null;
            // A key missing from the map ends the thread at once.
            if (mBusMap.ContainsKey(name) == false)
                return;
            bus = mBusMap[name];
            while (mTransThreadEnd == false)
            {
                System.Threading.Thread.Sleep(500);
                if (mMySql.mySqlIsConnected() == true)
                {
                    Data_ConnectDevice(bus);
                    Data_HandleWrite(bus);
                    Data_ModbusRead(bus);
                    Data_DisconnectDevice(bus);
                }
            }

        }
        /// <summary>
        /// Maps the address type in bits 16 and up to a Modbus function code. Type 0 (coils) reads
        /// with 1 and writes with 15. Type 1 reads with 2. Type 3 reads with 4. Type 4 (holding
        /// registers) reads with 3 and writes with 16. Any other combination returns 0xFF.
        /// </summary>
        public byte Modbus_GetFuncCode(int regAddr, bool isRead)
        {
            byte funcCode = 0xFF;
            // For example, 0x40010 >> 16 gives 4, so a read uses function 3 and a write uses 16.
            byte regType = (byte)(regAddr >> 16);
            switch (regType)
            {
                case 0:
                    if (isRead)
                        funcCode = 1;
                    else
                        funcCode = 15;
                    break;
                case 1:
                    if (isRead)
                        funcCode = 2;
                    break;
                case 3:
                    if (isRead)
                        funcCode = 4;
                    break;
                case 4:
                    if (isRead)
                        funcCode = 3;
                    else
                        funcCode = 16;
                    break;
            }
            return funcCode;
        }

        /// <summary>
        /// Turns the low 16 bits of the address into a zero-based register offset.
        /// </summary>
        public ushort Modbus_GetAddrOffset(int regAddr)
        {
            ushort addrOffset = (ushort)(regAddr & 0xFFFF);
            // The hex digits are printed and then parsed back as a decimal number. For example,
            // 0x40010 gives low bits 0x0010, text "00000010", the number 10, and after the
            // decrement 9.
            string num = Convert.ToString(addrOffset, 16).PadLeft(8, '0');

            addrOffset = ushort.Parse(num);
            addrOffset--;
            return addrOffset;
        }

        public ushort Modbus_GetRegNum(VarType_en varType)
        {
            ushort regNum = 1;
            switch (varType)
            {
                case VarType_en.BIT:
                case VarType_en.BYTE:
                case VarType_en.SHORT:
                case VarType_en.USHORT:
                    regNum = 1;
                    break;
                case VarType_en.LONG:
                case VarType_en.FLOAT:
                    regNum = 2;
                    break;
                case VarType_en.STRING:
                    regNum = 64;
                    break;
            }
            return regNum;
        }

        /// <summary>
        /// Decodes respBuf into text by variable type, with factor applied to every type except
        /// string.
        /// </summary>
        public string Modbus_GetValue(ushort[] respData, VarType_en varType, float factor, ushort addrOffset)
        {
            string value = "";
            byte[] newData;
            int newDataCnt = 0;
            switch (varType)
            {
                case VarType_en.BIT:
                    // Bit and byte values come from the high byte of the first register, scaled by
                    // factor and truncated by the byte cast. For example, register 0x0100 with
                    // factor 1 gives "1".
                    byte bitValue = (byte)(factor * ((respData[0]) >> 8));
                    value = "" + bitValue;
                    break;
                case VarType_en.BYTE:
                    byte byteValue = (byte)(factor * (respData[0] >> 8));
                    value = "" + byteValue;
                    break;
                case VarType_en.SHORT:
                    short shortValue = (short)(factor * (respData[0]));
                    value = "" + shortValue;
                    break;
                case VarType_en.USHORT:
                    ushort ushortValue = (ushort)(factor * (respData[0]));
                    value = "" + ushortValue;
                    break;
                case VarType_en.LONG:
                    // The first register is the high word. For example, registers 0x0001 and
                    // 0x0002 give 65538 before scaling.
                    int longValue = (int)(factor * ((respData[0] << 16) + respData[1]));
                    value = "" + longValue;
                    break;
                case VarType_en.FLOAT:
                    // The four bytes are ordered reg0 high, reg0 low, reg1 high, reg1 low and read
                    // by BitConverter in the machine's byte order. Modbus_FillValue uses the
                    // mirror layout, so a written float reads back unchanged.
                    newData = new byte[4];
                    newData[0] = (byte)(respData[0] >> 8);
                    newData[1] = (byte)(respData[0]);
                    newData[2] = (byte)(respData[1] >> 8);
                    newData[3] = (byte)(respData[1]);
                    float floatValue = factor * BitConverter.ToSingle(newData, 0);
                    value = "" + floatValue;
                    break;
                case VarType_en.STRING:
                    newData = new byte[128];
                    // Each register gives two bytes, high byte first, for up to 64 registers.
                    for (int i = 0; i < 64; i++)
                    {
                        byte byteH = (byte)(respData[i] >> 8);
                        byte byteL = (byte)(respData[i]);
                        newData[newDataCnt++] = byteH;
                        newData[newDataCnt++] = byteL;
                        // Decoding stops after the first register that holds a zero byte. The rest
                        // of newData stays zero, and the Trim below removes it.
                        if ((byteH == 0) || (byteL == 0))
                        {
                            break;
                        }
                    }
                    //值为字符串时忽略factor
                    string str = System.Text.Encoding.Default.GetString(newData);
                    // Only NUL characters at the two ends are removed.
                    value = str.Trim('\0');
                    break;
            }
            return value;
        }

        /// <summary>
        /// Encodes the value text into valueBuf for a write and returns the number of registers
        /// filled. It returns 0 for an unknown type or when parsing or filling throws.
        /// </summary>
        public ushort Modbus_FillValue(VarType_en varType, string valueStr, ref ushort[] valueBuf)
        {
            ushort regNum = 0; //寄存器数量
            try
            {
                byte[] newValue = null;
                switch (varType)
                {
                    case VarType_en.BIT:
                        byte bitValue = byte.Parse(valueStr);
                        // The byte goes in the high half, matching the high-byte read in
                        // Modbus_GetValue. For example, "1" becomes 0x0100.
                        valueBuf[0] = (ushort)(bitValue << 8);
                        regNum = 1;
                        break;
                    case VarType_en.BYTE:
                        byte byteValue = byte.Parse(valueStr);
                        valueBuf[0] = (ushort)(byteValue << 8);
                        regNum = 1;
                        break;
                    case VarType_en.SHORT:
                        short shortValue = short.Parse(valueStr);
                        valueBuf[0] = (ushort)shortValue;
                        regNum = 1;
                        break;
                    case VarType_en.USHORT:
                        ushort ushortValue = ushort.Parse(valueStr);
                        valueBuf[0] = ushortValue;
                        regNum = 1;
                        break;
                    case VarType_en.LONG:
                        int longValue = int.Parse(valueStr);
                        // The high word goes first. For example, 65538 becomes registers 0x0001
                        // and 0x0002.
                        valueBuf[0] = (ushort)(longValue >> 16);
                        valueBuf[1] = (ushort)(longValue);
                        regNum = 2;
                        break;
                    case VarType_en.FLOAT:
                        float floatValue = float.Parse(valueStr);
                        // The float's bytes are packed two per register in GetBytes order, the
                        // inverse of the read in Modbus_GetValue.
                        newValue = BitConverter.GetBytes(floatValue);
                        valueBuf[0] = (ushort)((newValue[0] << 8) + (newValue[1]));
                        valueBuf[1] = (ushort)((newValue[2] << 8) + (newValue[3]));
                        regNum = 2;
                        break;
                    case VarType_en.STRING:
                        // ASCII bytes are packed two per register. For example, "ABC" becomes
                        // 0x4142 and 0x4300, giving a count of 2. A text over 128 bytes runs past
                        // the 64-entry buffer; the exception is caught and 0 is returned.
                        newValue = System.Text.Encoding.ASCII.GetBytes(valueStr);
                        for (int i = 0; i < newValue.Length; i += 2)
                        {
                            byte tmp = 0;
                            // When the length is odd, the last register's low byte is 0.
                            if (i + 1 < newValue.Length)
                            {
                                tmp = newValue[i + 1];
                            }
                            valueBuf[regNum++] = (ushort)((newValue[i] << 8) + tmp);
                        }
                        break;
                    default:
                        regNum = 0;
                        break;
                }
            }
            catch
            {
                regNum = 0;
            }
            return regNum; //返回寄存器数量
        }

        /// <summary>
        /// Returns true when a freshly read value breaks its configured limits. Parse errors in the
        /// value or limit texts propagate to the caller.
        /// </summary>
        public bool Modbus_CalcAlarm(VarInfo var, string value)
        {
            bool ret = false;
            // With no high, low or I/O alarm enabled, no value can raise an alarm.
            if (var.hiAlarmEn == 0 && var.loAlarmEn == 0 && var.ioAlarmType == IOAlarmType_en.Disable)
            {
                return ret;
            }
            switch (var.varType)
            {
                // Bit alarms depend only on the I/O alarm type: 0 alarms under CloseAlarm and 1
                // alarms under OpenAlarm.
                case VarType_en.BIT:
                    byte bTgt = byte.Parse(value);
                    if ((bTgt == 0) && (var.ioAlarmType == IOAlarmType_en.CloseAlarm))
                    {
                        ret = true;
                    }
                    else if ((bTgt == 1) && (var.ioAlarmType == IOAlarmType_en.OpenAlarm))
                    {
                        ret = true;
                    }
                    break;
                case VarType_en.BYTE:
                    byte btgt = byte.Parse(value);
                    byte btgtDeadBand = byte.Parse(var.alarmDeadValue);
                    if (ret == false)
                    {
                        // The value must pass a limit by more than the deadband. For example, with
                        // a high limit of 100 and a deadband of 5, a value of 106 alarms and 105
                        // does not. The low limit mirrors this below loAlarmValue.
                        if ((var.hiAlarmEn == 1) && (btgt > byte.Parse(var.hiAlarmValue) + btgtDeadBand))
                        {
                            ret = true;
                        }
                        else if ((var.loAlarmEn == 1) && (btgt < byte.Parse(var.loAlarmValue) - btgtDeadBand))
                        {
                            ret = true;
                        }
                    }
                    else
                    {
                        if ((btgt < byte.Parse(var.hiAlarmValue) - btgtDeadBand) && (btgt > byte.Parse(var.loAlarmValue) + btgtDeadBand))
                        {
                            ret = false;
                        }
                    }
                    break;
                case VarType_en.SHORT:
                    short stgt = short.Parse(value);
                    short stgtDeadBand = short.Parse(var.alarmDeadValue);
                    if (ret == false)
                    {
                        if ((var.hiAlarmEn == 1) && (stgt > short.Parse(var.hiAlarmValue) + stgtDeadBand))
                        {
                            ret = true;
                        }
                        else if ((var.loAlarmEn == 1) && (stgt < short.Parse(var.loAlarmValue) - stgtDeadBand))
                        {
                            ret = true;
                        }
                    }
                    else
                    {
                        if ((stgt < short.Parse(var.hiAlarmValue) - stgtDeadBand) && (stgt > short.Parse(var.loAlarmValue) + stgtDeadBand))
                        {
                            ret = false;
                        }
                    }
                    break;
                case VarType_en.USHORT:
                    ushort ustgt = ushort.Parse(value);
                    ushort ustgtDeadBand = ushort.Parse(var.alarmDeadValue);
                    if (ret == false)
                    {
                        if ((var.hiAlarmEn == 1) && (ustgt > ushort.Parse(var.hiAlarmValue) + ustgtDeadBand))
                        {
                            ret = true;
                        }
                        else if ((var.loAlarmEn == 1) && (ustgt < ushort.Parse(var.loAlarmValue) - ustgtDeadBand))
                        {
                            ret = true;
                        }
                    }
                    else
                    {
                        if ((var.hiAlarmEn == 1) && (var.loAlarmEn == 1))
                        {
                            if ((ustgt < ushort.Parse(var.hiAlarmValue) - ustgtDeadBand) && (ustgt > ushort.Parse(var.loAlarmValue) + ustgtDeadBand))
                            {
                                ret = false;
                            }
                        }
                        else if ((var.hiAlarmEn == 1))
                        {
                            if ((ustgt < ushort.Parse(var.hiAlarmValue) - ustgtDeadBand))
                            {
                                ret = false;
                            }
                        }
                        else if ((var.loAlarmEn == 1))
                        {
                            if ((ustgt > ushort.Parse(var.loAlarmValue) + ustgtDeadBand))
                            {
                                ret = false;
                            }
                        }
                    }
                    break;
                case VarType_en.LONG:
                    int ltgt = int.Parse(value);
                    int ltgtDeadBand = int.Parse(var.alarmDeadValue);
                    if (ret == false)
                    {
                        if ((var.hiAlarmEn == 1) && (ltgt > int.Parse(var.hiAlarmValue) + ltgtDeadBand))
                        {
                            ret = true;
                        }
                        else if ((var.loAlarmEn == 1) && (ltgt < int.Parse(var.loAlarmValue) - ltgtDeadBand))
                        {
                            ret = true;
                        }
                    }
                    else
                    {
                        if ((ltgt < int.Parse(var.hiAlarmValue) - ltgtDeadBand) && (ltgt > int.Parse(var.loAlarmValue) + ltgtDeadBand))
                        {
                            ret = false;
                        }
                    }
                    break;
                case VarType_en.FLOAT:
                    float ftgt = float.Parse(value);
                    float ftgtDeadBand = float.Parse(var.alarmDeadValue);
                    if (ret == false)
                    {
                        if ((var.hiAlarmEn == 1) && (ftgt > float.Parse(var.hiAlarmValue) + ftgtDeadBand))
                        {
                            ret = true;
                        }
                        else if ((var.loAlarmEn == 1) && (ftgt < float.Parse(var.loAlarmValue) - ftgtDeadBand))
                        {
                            ret = true;
                        }
                    }
                    else
                    {
                        if ((ftgt < float.Parse(var.hiAlarmValue) - ftgtDeadBand) && (ftgt > float.Parse(var.loAlarmValue) + ftgtDeadBand))
                        {
                            ret = false;
                        }
                    }
                    break;
                case VarType_en.STRING:
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Reports whether the HKLM Run key has a value named after this executable's file name.
        /// Any exception, such as missing access rights, yields false.
        /// </summary>
        private bool ReadRegistry()
        {
            bool ret = false;
            string filePath = Application.ExecutablePath;

            try
            {
                if (File.Exists(filePath))
                {
                    string exeName = Path.GetFileName(filePath);
                    // The key is opened writable even though it is only read here.
                    RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                    if( (key != null) && ( key.GetValue(exeName) != null) )
                    {
                        ret = true;
                    }
                }
            }
            catch
            {
            }
            return ret;
        }

        /// <summary>
        /// Adds or removes the executable's Run entry under HKLM. It returns the requested state on
        /// success and false when an exception occurs.
        /// </summary>
        private bool WriteRegistry(bool autoRun)
        {
            bool ret = false;
            string filePath = Application.ExecutablePath;
            try
            {
                if (File.Exists(filePath))
                {
                    string exeName = Path.GetFileName(filePath);
                    RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                    // A missing Run key is created before use.
                    if(key == null)
                    {
                        key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
                    }
                    if(autoRun)
                    {
                        if(key.GetValue(exeName) == null)
                        {
                            key.SetValue(exeName, filePath);
                        }
                    }
                    else
                    {
                        if (key.GetValue(exeName) != null)
                        {
                            key.DeleteValue(exeName, false);
                        }
                    }
                    // Reached only when the file exists and the registry calls did not throw.
                    // Otherwise the checkbox ends up unchecked.
                    ret = autoRun;
                }
            }
            catch
            {
                // Any registry failure, typically running without administrator rights, ends here.
                MessageBox.Show("权限不够，请使用管理员权限打开程序", "提示", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return ret;
        }



    }
}
