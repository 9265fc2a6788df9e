/*
 * Builds one main window per test in the test process, stops its data threads, shows it and drives
 * its private handlers by reflection, passing the sender and event arguments their controls would
 * pass. The tests cover the parameter button, the log, the auto-start registry entry and the tray
 * icon, and read results back from controls and private fields.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace WebX.Tests
{
    /// <summary>The main window's jobs, through the handlers its controls call.</summary>
    public class WindowTests : IDisposable
    {
        readonly elveTix.WebX window = new elveTix.WebX();

        public WindowTests()
        {
            // Data threads are stopped before Show, so only the handlers under test change the
            // window.
            Reflect.StopData(window);
            window.Show();
        }

        public void Dispose()
        {
            window.Dispose();
        }

        // Lets the window manager's answers arrive (the window state is the window manager's).
        static void Pump()
        {
            // About half a second of message processing: twenty rounds of 25 ms.
            for (int i = 0; i < 20; i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(25);
            }
        }

        T Control<T>(string name) => Reflect.Get<T>(window, name);

        void Click(string handler, object sender) => Reflect.Call(window, handler, sender, EventArgs.Empty);

        /// <summary>
        /// A key press handler refuses a key by setting Handled to true.
        /// </summary>
        bool KeyRefused(string handler, char key)
        {
            var e = new KeyPressEventArgs(key);
            Reflect.Call(window, handler, null, e);
            return e.Handled;
        }

        [Fact]
        public void ParametersAreEnabledByTheSetButtonAndAppliedOnSecondClick()
        {
            Button set = Control<Button>("btn_set");
            TextBox timeOut = Control<TextBox>("time_out"), retries = Control<TextBox>("retry_num");
            // The first click unlocks both boxes and relabels the button; the second applies their
            // text to mTimeOut and mRetries and locks them again.
            Click("btn_set_Click", set);
            Assert.True(timeOut.Enabled && retries.Enabled);
            Assert.Equal("生效", set.Text);

            timeOut.Text = "250";
            retries.Text = "2";
            Click("btn_set_Click", set);
            Assert.Equal(250, Control<int>("mTimeOut"));
            Assert.Equal(2, Control<int>("mRetries"));
            Assert.False(timeOut.Enabled || retries.Enabled);
            Assert.Equal("设置", set.Text);

            // The timeout box takes digits only; the retry box refuses '0' but takes '5'.
            Assert.True(KeyRefused("time_out_KeyPress", 'a'));
            Assert.False(KeyRefused("time_out_KeyPress", '0'));
            Assert.True(KeyRefused("retry_num_KeyPress", '0'));
            Assert.False(KeyRefused("retry_num_KeyPress", '5'));
        }

        [Fact]
        public void LogTakesStampedLinesAndHexFramesOnlyWhileOnAndClearsWhenLong()
        {
            TextBox logs = Control<TextBox>("logs");
            // Before logging is started, appended lines are dropped.
            Reflect.Call(window, "appendLog", "before");
            Assert.Equal("", logs.Text);

            Click("btnStartLog_Click", null);
            Assert.True(Control<Button>("btnStopLog").Enabled);
            Assert.False(Control<Button>("btnStartLog").Enabled);
            Reflect.Call(window, "driverOutgoingData", new byte[] { 0x01, 0xab });
            Reflect.Call(window, "driverIncommingData", new byte[] { 0x10 });
            // Each line is stamped "[...]: " and ends with CRLF; frames are written as TX or RX
            // with two lowercase hex digits and a space per byte, 0x01 0xab becoming "01 ab ".
            Assert.Matches(@"^\[.+\]: TX: 01 ab \r\n\[.+\]: RX: 10 \r\n$", logs.Text);

            // 500-character lines are appended until the box empties; the loop ends only because
            // the log clears itself once it grows long.
            while (logs.TextLength > 0)
                Reflect.Call(window, "appendLog", new string('x', 500));
            Click("btnStopLog_Click", null);
            Assert.True(Control<Button>("btnStartLog").Enabled);
            Reflect.Call(window, "appendLog", "after");
            Assert.Equal("", logs.Text);
        }

        [Fact]
        public void AutoStartWritesAndRemovesTheRunEntryAndIsReadAtStart()
        {
            CheckBox autoRun = Control<CheckBox>("auto_run");
            string name = System.IO.Path.GetFileName(Application.ExecutablePath);
            autoRun.Checked = true;
            // The Run key under HKLM gets a value named after the executable file and holding its
            // full path; writing it needs rights on HKLM.
            Click("checkBox_auto_run_Click", autoRun);
            Assert.Equal(Application.ExecutablePath, Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run").GetValue(name));
            // A second window reads that entry while it is built and shows the box checked.
            using (var again = new elveTix.WebX())
            {
                Reflect.StopData(again);
                Assert.True(Reflect.Get<CheckBox>(again, "auto_run").Checked);
            }

            autoRun.Checked = false;
            Click("checkBox_auto_run_Click", autoRun);
            // Unchecking removes the value, so GetValue gives null.
            Assert.Null(Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run").GetValue(name));
        }

        [Fact]
        public void ClosingHidesToTrayAndTrayBringsBackOrExits()
        {
            NotifyIcon tray = Control<NotifyIcon>("notifyIcon1");
            // Closing does not end the window: it hides it and shows the tray icon.
            window.Close();
            Assert.False(window.Visible);
            Assert.True(tray.Visible);

            Reflect.Call(window, "notifyIcon1_MouseDoubleClick", tray, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0));
            Assert.True(window.Visible);
            Assert.False(tray.Visible);

            window.Close();
            // Lets the hide pass through the window manager before the menu is used.
            Pump();
            // The first tray menu item shows the window again; the second, below, exits and
            // disposes it.
            tray.ContextMenu.MenuItems[0].PerformClick();
            Assert.True(window.Visible);

            tray.ContextMenu.MenuItems[1].PerformClick();
            Assert.True(window.IsDisposed);
        }
    }
}
