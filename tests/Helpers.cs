using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using elveTix;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebX.Tests
{
    /// <summary>
    /// Runs the program and the stand-ins of stubs/ as processes, against the MariaDB that run.sh starts;
    /// ends them when the test ends.
    /// </summary>
    public abstract class Processes : IDisposable
    {
        /// <summary>
        /// Walks up from the test binaries until a folder holds run.sh; Bin and the relative script
        /// paths that Start resolves all hang off this folder.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string Bin = Path.Combine(Root, "src", "bin", "Debug", "net48");
        readonly List<Process> started = new List<Process>();

        static string FindRoot(string dir)
        {
            // TrimEnd matters because BaseDirectory ends in a slash and GetDirectoryName of
            // "/a/b/" returns "/a/b", so without it the first step would not move up.
            return File.Exists(Path.Combine(dir, "run.sh")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        public static object Sql(string sql, params object[] values)
        {
            using (var conn = new MySqlConnection("Server=127.0.0.1;Database=yun;Uid=root;Pwd=<password>;"))
            {
                conn.Open();
                var cmd = new MySqlCommand(sql, conn);
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>Empties every table of yun.</summary>
        public static void ClearDatabase()
        {
            foreach (string table in new[] { "device", "variable", "view_var", "data_exchange", "mem_bit", "mem_byte", "mem_short", "mem_ushort", "mem_long", "mem_float", "mem_string" })
                Sql("DELETE FROM " + table);
        }

        public static void AddVariable(string varId, string devId, VarType_en type, string regAddr, string extraColumns = "", params object[] extraValues)
        {
            // The four fixed columns take @p0 to @p3 and extra values go on from @p4: the
            // temperature variable of CollectTests passes ", factor, hi_alarm_en, hi_alarm_val"
            // with three values, giving ", @p4, @p5, @p6".
            var values = new List<object> { varId, devId, (int)type, regAddr };
            values.AddRange(extraValues);
            string extra = "";
            for (int i = 0; i < extraValues.Length; i++)
                extra += ", @p" + (4 + i);
            Sql("INSERT INTO variable (variable_id, device_id, type, reg_addr" + extraColumns + ") VALUES (@p0, @p1, @p2, @p3" + extra + ")", values.ToArray());
            // Each variable is also listed in view_var, inserted with the id as its one value.
            Sql("INSERT INTO view_var VALUES (@p0)", varId);
        }

        public static bool WaitFor(Func<bool> done, int seconds)
        {
            var watch = Stopwatch.StartNew();
            // The condition is tested before any sleep, so a true one returns at once; otherwise
            // it is polled every 250 ms and false comes back once more than the given seconds have
            // passed.
            while (!done())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(250);
            }
            return true;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port; the listener is stopped at once so the
            // slave or update server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public Process Start(string file, string args, string dir = null, Dictionary<string, string> env = null)
        {
            // Relative paths such as stubs/modbus_slave.py resolve against the working folder,
            // which is Root unless dir is given.
            var info = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = dir ?? Root };
            foreach (var pair in env ?? new Dictionary<string, string>())
                info.EnvironmentVariables[pair.Key] = pair.Value;
            var process = Process.Start(info);
            // Recorded so that Dispose ends the process even when the test fails.
            started.Add(process);
            return process;
        }

        /// <summary>The device stand-in: mode tcp (port) or rtu (serial path), values by slave address as JSON.</summary>
        public Process Slave(string mode, string where, string values)
        {
            // Single quotes in values become double quotes, so tests can write JSON inside C#
            // strings without escaping.
            return Start("/usr/bin/python3", string.Format("stubs/modbus_slave.py {0} {1} '{2}'", mode, where, values.Replace("'", "\"")));
        }

        /// <summary>Starts WebX as a user does, in dir, with the update server at proxyPort (nothing listens there by default).</summary>
        public Process StartWebX(string dir, int proxyPort = 1)
        {
            Directory.CreateDirectory(dir);
            // MONO_IOMAP=all makes Mono map backslashes and letter case in file paths; http_proxy
            // sends the program's HTTP requests, the update URLs among them, to proxyPort.
            return Start("mono", Path.Combine(Bin, "WebX.exe"), dir, new Dictionary<string, string>
            {
                ["MONO_IOMAP"] = "all",
                ["LD_PRELOAD"] = Path.Combine(Bin, "libptyshim.so"),
                ["http_proxy"] = "http://127.0.0.1:" + proxyPort
            });
        }

        public static string NewFolder()
        {
            // A GUID in the name gives each test its own folder, so no config.ini or upgrade file
            // of an earlier test is found.
            string dir = Path.Combine(Path.GetTempPath(), "webx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public void Dispose()
        {
            foreach (var process in started)
            {
                // Only processes still running are killed, and each is waited for, so the next
                // test starts with none of them left.
                if (!process.HasExited)
                    process.Kill();
                process.WaitForExit();
            }
        }
    }

    /// <summary>Reaches the form's own members as its controls and threads do.</summary>
    public static class Reflect
    {
        public static T Get<T>(object target, string field)
        {
            // Only non-public instance fields of the target's runtime type are searched; for a
            // public or missing name GetField gives null and the call fails.
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        public static object Call(object target, string method, params object[] args)
        {
            // Both public and non-public instance methods are searched; the arguments must match
            // the handler's parameters in order, such as (sender, EventArgs).
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }

        /// <summary>Ends the data threads of a window made in the test process, so that it leaves the database alone.</summary>
        public static void StopData(elveTix.WebX window)
        {
            // Aborts the main data thread, then has the window stop its transfer thread through
            // its own method.
            Get<Thread>(window, "mDataMainThread").Abort();
            Call(window, "Data_StopTransThread");
        }
    }
}
