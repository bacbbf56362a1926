// Stand-in for CruiseDemo.exe, the Unity player (a host program that is not rebuilt here). Like a
// player loading its data, it reads CruiseDemo_Data/version.txt: without it, it closes at once with
// code 1, as a broken build does; with it, it appends "<version> started <time>" to started.log
// beside itself, stays up a few seconds and ends by itself.
using System;
using System.IO;
using System.Threading;

internal static class Player {
    private static int Main() {
        string folder = AppDomain.CurrentDomain.BaseDirectory, data = Path.Combine(folder, "CruiseDemo_Data", "version.txt");
        if (!File.Exists(data)) return 1;
        File.AppendAllText(Path.Combine(folder, "started.log"), File.ReadAllText(data).Trim() + " started " + DateTime.Now.ToString("s") + Environment.NewLine);
        Thread.Sleep(4000);
        return 0;
    }
}
