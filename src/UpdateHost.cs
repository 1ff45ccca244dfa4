/*
 * Runs a TypeShift update as a small window: it reads a JSON request file, waits for the running
 * app to exit, checks the installer's SHA-512, runs the installer silently, then starts the
 * updated app and waits for it to write a receipt. The constructor validates the request and
 * builds the window. Run walks through the stages in order, and at each stage State rewrites a
 * status journal beside the request. Main returns the form's result as the process exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

[assembly: System.Reflection.AssemblyVersion("0.0.0.0")]

internal sealed class UpdateHost : Form
{
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly Label title = new Label();
    readonly Label detail = new Label();
    readonly ProgressBar progress = new ProgressBar();
    readonly Button recovery = new Button();
    Dictionary<string, object> config;
    string journal;
    string executable;
    string receipt;
    string updateDirectory;
    bool finished;
    bool acceptance;
    /// <summary>
    /// Stays 1 unless Run reaches the complete stage, so any failure or early close exits with 1.
    /// </summary>
    int result = 1;
    int installerExit;

    /// <summary>
    /// Throws KeyNotFoundException for a key missing from the request; callers rely on that to
    /// reject incomplete requests.
    /// </summary>
    string Get(string key) { return Convert.ToString(config[key]); }

    /// <summary>
    /// Also shows the message as the window title text, so the window and the journal always show
    /// the same message. The JSON is written to a temporary file first, and only a finished file is
    /// moved into the journal name. Between the delete and the move there is briefly no journal at
    /// all.
    /// </summary>
    void State(string stage, string message)
    {
        title.Text = message;
        var data = new Dictionary<string, object> {
            { "stage", stage }, { "version", Get("version") }, { "message", message },
            { "detail", detail.Text }, { "installerExit", installerExit }
        };
        string temporary = journal + ".tmp";
        File.WriteAllText(temporary, json.Serialize(data));
        if(File.Exists(journal)) File.Delete(journal);
        File.Move(temporary, journal);
    }

    static string Quote(string text)
    {
        if(text.Contains("\"") || text.Contains("\r") || text.Contains("\n")) throw new Exception("Invalid update path.");
        return "\"" + text + "\"";
    }

    /// <summary>
    /// Returns lowercase hex with no dashes, 128 characters for SHA-512. Run compares it exactly
    /// with the request's sha512 value, so that value must be lowercase too.
    /// </summary>
    static string Hash(string filename)
    {
        using(var input = File.OpenRead(filename))
        using(var algorithm = SHA512.Create()) return BitConverter.ToString(algorithm.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// The request's folder becomes the working folder and holds the journal and receipt, which are
    /// both named after the nonce GUID. The installer must sit in that same folder. For example,
    /// version 2.1.0 requires the installer to be exactly parent\TypeShift-Setup-2.1.0.exe.
    /// </summary>
    public UpdateHost(string filename)
    {
        config = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(filename));
        string parent = Path.GetFullPath(Path.GetDirectoryName(filename));
        updateDirectory = parent;
        Directory.SetCurrentDirectory(parent);
        if(Get("schema") != "1" || !Guid.TryParse(Get("nonce"), out Guid nonce)) throw new Exception("Invalid update request.");
        journal = Path.Combine(parent, nonce + ".status.json");
        receipt = Path.Combine(parent, nonce + ".ready.json");
        executable = Path.GetFullPath(Get("executable"));
        if(Path.GetFileName(executable) != "TypeShift.exe" || !File.Exists(executable)) throw new Exception("TypeShift installation could not be found.");
        if(Path.GetFullPath(Get("installer")) != Path.Combine(parent, "TypeShift-Setup-" + Get("version") + ".exe")) throw new Exception("Invalid installer location.");
        // Acceptance mode needs both the environment variable and the request flag; either one
        // alone leaves it off.
        acceptance = Environment.GetEnvironmentVariable("TYPESHIFT_ACCEPTANCE") == "1" && config.ContainsKey("acceptance") && Convert.ToBoolean(config["acceptance"]);
        Text = "TypeShift Update";
        Size = new Size(560, 310);
        MinimumSize = MaximumSize = Size;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackColor = Color.FromArgb(22, 25, 31);
        ForeColor = Color.FromArgb(237, 240, 245);
        Font = new Font("Segoe UI", 11F);
        var header = new PictureBox { Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(34, 26, 44, 44) };
        var name = new Label { Text = "TypeShift", Font = new Font("Segoe UI", 22F, FontStyle.Bold), ForeColor = Color.FromArgb(160, 231, 197), Bounds = new Rectangle(92, 24, 420, 46) };
        title.Bounds = new Rectangle(34, 88, 480, 36); title.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
        detail.Bounds = new Rectangle(34, 133, 475, 64);
        detail.Text = "Updating to " + Get("version") + ". Please keep this window open.\nTypeShift will reopen automatically when it is ready.";
        progress.Bounds = new Rectangle(34, 198, 475, 8); progress.Style = ProgressBarStyle.Marquee;
        recovery.FlatStyle = FlatStyle.Flat; recovery.BackColor = Color.FromArgb(39, 44, 53); recovery.ForeColor = ForeColor;
        recovery.Text = "Open TypeShift"; recovery.Bounds = new Rectangle(330, 218, 180, 36); recovery.Visible = false;
        // Lets the user start the app by hand after a failure. If starting it fails, the message
        // points the user to the desktop shortcut instead.
        recovery.Click += delegate { try { Process.Start(new ProcessStartInfo(executable) { UseShellExecute = false }); Close(); } catch { detail.Text = "Open TypeShift from your desktop shortcut. Check the installed version in Settings."; } };
        Controls.AddRange(new Control[] { header, name, title, detail, progress, recovery });
        // Blocks every close, including the title-bar button, until Run sets finished.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if(!finished) e.Cancel = true; };
        // Run starts only after the window is shown, so the user sees the stage messages as they
        // change.
        Shown += async delegate { await Run(); };
    }

    async Task Run()
    {
        try {
        State("waiting", "Preparing your update…");
        // A parentPid of zero or less skips the wait. If no process has that id, the
        // ArgumentException is swallowed and the app counts as already closed.
        int parentId = Convert.ToInt32(config["parentPid"]);
        if(parentId>0) {
            Process parent = null;
            try { parent = Process.GetProcessById(parentId); } catch(ArgumentException) {}
            // The app gets up to 60 seconds to exit before the update gives up, so the installer
            // never runs while its files are in use. HasExited is polled every 100 ms because
            // Mono's WaitForExit returns false at once for a process that is not the helper's child.
            if(parent!=null) using(parent) { for(int wait=0; wait<600 && !parent.HasExited; wait++) await Task.Delay(100); if(!parent.HasExited) throw new Exception("TypeShift is still open. Close it and try the update again."); }
        }
        State("verifying", "Verifying the downloaded update…");
        // Hashing runs off the UI thread so the marquee keeps moving.
        string hash = await Task.Run(() => Hash(Get("installer")));
        if(hash!=Get("sha512")) throw new Exception("The update file changed. Download it again from TypeShift.");
        State("installing", "Installing TypeShift " + Get("version") + "…");
        // Set on this process before the installer starts, so the installer inherits the variable
        // and writes its trace to the same log that is appended to below.
        Environment.SetEnvironmentVariable("TYPESHIFT_INSTALL_TRACE", journal + ".installer.log");
        string verification = acceptance && config.ContainsKey("verifySetupShutdown") && Convert.ToBoolean(config["verifySetupShutdown"]) ? " --verify-setup-shutdown" : "";
        // The install folder is the executable's folder, and /D= is left as the last argument
        // without quotes.
        var installerInfo = new ProcessStartInfo(Get("installer"), "/S /currentuser /typeshift-managed-update" + verification + " /D=" + Path.GetDirectoryName(executable)) { UseShellExecute = true, WorkingDirectory = updateDirectory };
        using(var installer = Process.Start(installerInfo)) {
        await Task.Run(()=>installer.WaitForExit());
        installerExit = installer.ExitCode;
        File.AppendAllText(journal + ".installer.log", "installer exit=" + installer.ExitCode + Environment.NewLine);
        // A nonzero exit is still accepted when the log says "installation complete" and the
        // executable exists. installerExit keeps the code so the final message can mention it.
        if(installer.ExitCode!=0) { string log = File.ReadAllText(journal + ".installer.log"); if(!log.Contains("installation complete") || !File.Exists(executable)) throw new Exception("Setup stopped unexpectedly (" + installer.ExitCode + "). Open TypeShift to check the installed version. Installation diagnostics are saved locally."); }
        }
        State("restarting", "Opening your updated workspace…");
        if(!File.Exists(executable)) throw new Exception("The updated application could not be found. Your retained installation is beside the original folder.");
        string arguments = "--update-receipt=" + Get("nonce") + (acceptance ? " --verify-build" : "");
        using(var next = Process.Start(new ProcessStartInfo(executable, arguments){UseShellExecute=false,WorkingDirectory=Get("workingDirectory")}))
        {
            bool opened = false;
            // Polls for up to 1200 × 100 ms, which is 120 seconds. The receipt is checked before
            // HasExited, so a receipt written just before the app exits still counts.
            for(int attempt=0; attempt<1200; attempt++) {
                // Only a receipt whose version and nonce both match this request counts, so a
                // leftover receipt from another update is ignored.
                if(File.Exists(receipt)) { var data = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(receipt)); if(Convert.ToString(data["version"])==Get("version") && Convert.ToString(data["nonce"])==Get("nonce")) { opened=true; break; } }
                if(next.HasExited) break;
                await Task.Delay(100);
            }
            if(!opened) throw new Exception("The update installed, but TypeShift has not confirmed that it opened. Use Open TypeShift to retry.");
            // In acceptance mode the updated app's own exit code decides the result.
            if(acceptance) { await Task.Run(()=>next.WaitForExit()); if(next.ExitCode!=0) throw new Exception("Updated application verification failed."); }
        }
        if(installerExit!=0) detail.Text = "The new workspace is ready. Setup reported a shutdown error; a local diagnostic log was saved.";
        State("complete", "TypeShift is up to date.");
        result=0;
        // Set before Close so the FormClosing handler lets the window close. The delay keeps the
        // final message on screen briefly.
        finished=true;
        await Task.Delay(700);
        Close();
        } catch(Exception problem) {
            // Setting finished lets the user close the window, and result stays 1. State is
            // wrapped in its own try because the journal write may be what failed.
            finished=true; progress.Visible=false; recovery.Visible=true; detail.Text=problem.Message;
            try { State("error", "Your update needs attention"); } catch {}
            // In acceptance mode nobody is there to press a button, so the window closes on its
            // own.
            if(acceptance) Close();
        }
    }

    [STAThread]
    static int Main(string[] args)
    {
        try {
            // Exit code 2 means bad arguments or a request that could not be loaded; 1 means the
            // update failed; 0 means success.
            if(args.Length!=1) return 2;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var form = new UpdateHost(args[0])) { Application.Run(form); return form.result; }
        } catch(Exception problem) { if(Environment.GetEnvironmentVariable("TYPESHIFT_ACCEPTANCE") != "1") MessageBox.Show(problem.Message, "TypeShift update", MessageBoxButtons.OK, MessageBoxIcon.Error); return 2; }
    }
}
