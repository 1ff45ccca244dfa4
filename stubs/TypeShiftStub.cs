// Stand-in for the two outside programs that the update helper drives: the TypeShift app
// (TypeShift.exe) and its setup (TypeShift-Setup-<version>.exe). The same build is copied under
// both names; its file name tells which one it plays. It does only what the helper relies on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;

static class TypeShiftStub
{
    static int Main(string[] args)
    {
        string self = Assembly.GetEntryAssembly().Location;
        string name = Path.GetFileNameWithoutExtension(self);
        if(name.StartsWith("TypeShift-Setup-")) {
            // A failing setup, set only by tests: it stops before it installs anything.
            int fail; int.TryParse(Environment.GetEnvironmentVariable("TYPESHIFT_SETUP_EXIT"), out fail);
            if(fail!=0) return fail;
            // As with NSIS, /D= comes last and its folder runs to the end of the command line,
            // spaces included.
            int at = Array.FindIndex(args, a => a.StartsWith("/D="));
            string folder = string.Join(" ", args, at, args.Length - at).Substring(3);
            File.WriteAllText(Path.Combine(folder, "version.txt"), name.Substring("TypeShift-Setup-".Length));
            File.AppendAllText(Environment.GetEnvironmentVariable("TYPESHIFT_INSTALL_TRACE"), "installation complete" + Environment.NewLine);
            // Stands in for a setup that installed but failed while shutting down.
            return Array.IndexOf(args, "--verify-setup-shutdown")>=0 ? 1 : 0;
        }
        string nonce = Array.Find(args, a => a.StartsWith("--update-receipt="));
        if(nonce==null) return 0;
        nonce = nonce.Substring("--update-receipt=".Length);
        var receipt = new Dictionary<string, object> {
            { "version", File.ReadAllText(Path.Combine(Path.GetDirectoryName(self), "version.txt")) }, { "nonce", nonce }
        };
        // The helper reads the receipt as soon as it exists, so it is written aside and moved in
        // whole, as the helper writes its own status file.
        File.WriteAllText(nonce + ".ready.json.tmp", new JavaScriptSerializer().Serialize(receipt));
        File.Move(nonce + ".ready.json.tmp", nonce + ".ready.json");
        int exit; int.TryParse(Environment.GetEnvironmentVariable("TYPESHIFT_APP_EXIT"), out exit);
        return exit;
    }
}
