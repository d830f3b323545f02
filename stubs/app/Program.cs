// Stand-in for the app that the launcher starts (UpdateManager.AppExe), which is another program:
// it only appends one line to launched.log in its own folder, so a run can see that it was started.
using System;
using System.IO;

internal static class Program
{
    static void Main(string[] args)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        File.AppendAllText(Path.Combine(dir, "launched.log"), $"started {DateTime.Now:O} {string.Join(" ", args)}{Environment.NewLine}");
    }
}
