using System.IO;
using Xunit;

namespace WebX.Tests
{
    /// <summary>The update check one second after start, against the update-server stand-in.</summary>
    public class UpdateTests : Processes
    {
        const string Version1 = "[VERSION]\nAppVerCode=1\nUpgradeVerCode=1\nUpgradeVerName=1.0\n";

        // Serves config.ini and the stand-in upgrader under the program's update URLs; returns the server's port.
        int StartServer(string configIni)
        {
            string site = NewFolder();
            int port = FreePort();
            Directory.CreateDirectory(Path.Combine(site, "pcTools", "WebX"));
            Directory.CreateDirectory(Path.Combine(site, "pcTools", "upgrade"));
            File.WriteAllText(Path.Combine(site, "pcTools", "WebX", "config.ini"), configIni);
            File.Copy(Path.Combine(Root, ".run", "upgrade.exe"), Path.Combine(site, "pcTools", "upgrade", "upgrade.exe"));
            Start("/usr/bin/python3", "stubs/update_server.py " + port + " " + site);
            return port;
        }

        [Fact]
        public void NewerVersionDownloadsUpgraderRecordsItAndHandsOver()
        {
            int port = StartServer("[VERSION]\nAppVerCode=2\nUpgradeVerCode=3\nUpgradeVerName=3.0\n");
            string dir = NewFolder();
            File.WriteAllText(Path.Combine(dir, "config.ini"), Version1);
            var webx = StartWebX(dir, port);

            // AppVerCode 2 on the server against 1 locally makes the program exit by itself.
            Assert.True(webx.WaitForExit(30000));
            // AppVerCode keeps the local 1, while UpgradeVerCode and UpgradeVerName take the
            // server's 3 and 3.0.
            Assert.Equal("[VERSION]\nAppVerCode=1\nUpgradeVerCode=3\nUpgradeVerName=3.0\n", File.ReadAllText(Path.Combine(dir, "config.ini")));
            // upgrade.args appearing in dir shows the upgrader was placed in the program's folder
            // and started there, since it writes beside itself.
            Assert.True(WaitFor(() => File.Exists(Path.Combine(dir, "upgrade.args")), 10));
            Assert.Equal("http://updates.example/pcTools/WebX/|WebX.exe|config.ini|config_.ini", File.ReadAllText(Path.Combine(dir, "upgrade.args")));
        }

        [Fact]
        public void FirstRunCopiesServerConfigAndKeepsRunning()
        {
            int port = StartServer(Version1);
            string dir = NewFolder();
            var webx = StartWebX(dir, port);

            Assert.True(WaitFor(() => File.Exists(Path.Combine(dir, "config.ini")), 30));
            // The program is still running three seconds after config.ini appears.
            Assert.False(webx.WaitForExit(3000));
            Assert.Equal(Version1, File.ReadAllText(Path.Combine(dir, "config.ini")));
            // With equal versions no upgrader is downloaded.
            Assert.False(File.Exists(Path.Combine(dir, "upgrade.exe")));
        }
    }
}
