// Stand-in for JalsarelCADLab.exe, the main program that SelsaNo.exe updates: a host program that is not
// rebuilt here. It does only what the updater relies on: it carries a file version (CurrentVersion reads
// it), says that it started, and confirms a pending update by writing its own version to ok.txt.
using System;
using System.IO;
using System.Reflection;

static class Program
{
    static int Main()
    {
        string version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        Console.WriteLine("JalsarelCADLab " + version + " started");
        // The customer data folder, as SelsaNo.exe's default; JALSARELCADLAB_DATA names another (--data).
        string data = Environment.GetEnvironmentVariable("JALSARELCADLAB_DATA");
        if (string.IsNullOrEmpty(data))
            data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalsarelCADLab");
        string update = Path.Combine(data, "update");
        if (File.Exists(Path.Combine(update, "pending.txt")))
            File.WriteAllText(Path.Combine(update, "ok.txt"), version);
        return 0;
    }
}
