// Stand-in for the setup tool's installer (a host program, not rebuilt here): it installs nothing,
// and writes the log file that its /LOG= argument names, in its working folder, with the
// arguments it was given.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        foreach (string arg in args)
            if (arg.StartsWith("/LOG=", StringComparison.OrdinalIgnoreCase))
                File.WriteAllText(arg.Substring(5).Trim('"'), string.Join(" ", args) + Environment.NewLine);
    }
}
