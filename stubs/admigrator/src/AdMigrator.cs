// Stand-in for the host's migrator program (the host is the CAD program that loads the plug-ins),
// which the plug-in starts to carry the rest of a customization file's content into the user's:
//   AdMigrator.exe /s /inplace /source FILE /target FILE
// It exits 1 when either file is missing and otherwise leaves both as they are and exits 0: the
// host's migration of that content is not rebuilt here.
using System;
using System.IO;

static class AdMigrator
{
    static int Main(string[] args)
    {
        int source = Array.IndexOf(args, "/source") + 1, target = Array.IndexOf(args, "/target") + 1;
        foreach (int at in new[] { source, target })
        {
            if (at == 0 || at >= args.Length || !File.Exists(args[at]))
            {
                Console.Error.WriteLine("AdMigrator: missing " + (at == source ? "source" : "target") + " file");
                return 1;
            }
        }
        return 0;
    }
}
