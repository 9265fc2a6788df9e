// Stand-in for upgrade.exe, the upgrader that the update server hands out: it only records the
// arguments it was started with in upgrade.args beside itself.
using System;
using System.IO;

static class Upgrade
{
    static void Main(string[] args)
    {
        string dir = Path.GetDirectoryName(typeof(Upgrade).Assembly.Location);
        File.WriteAllText(Path.Combine(dir, "upgrade.args"), string.Join(" ", args));
    }
}
