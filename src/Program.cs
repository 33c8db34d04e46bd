/*
 * A Windows launcher with two modes. Normally it runs the bundled Node runtime on a local startup
 * script and shows any failure in a message box. With "--install-update" it reads a JSON handoff
 * from an environment variable, signals that it is ready, and waits for the given process to exit.
 * It then runs a silent installer and checks version.json against the expected build and version.
 * It writes a JSON report and finally relaunches the installed executable in background mode.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Launcher {
    [STAThread]
    private static int Main(string[] args) {
        if (args.Length == 1 && args[0] == "--install-update") return UpdateInstaller.Run();

        try {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string script = Path.Combine(baseDirectory, "scripts", "start-local.mjs");
            string node = Path.Combine(baseDirectory, "runtime", "node.exe");
            // Only a single "--background" argument drops " --open"; any other arguments,
            // including none, pass it to the script.
            string startupMode = args.Length == 1 && args[0] == "--background" ? "" : " --open";
            ProcessStartInfo start = new ProcessStartInfo(node, "\"" + script + "\"" + startupMode) {
                WorkingDirectory = baseDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.UTF8
            };

            using (Process process = Process.Start(start)) {
                // Stderr is read to the end before WaitForExit, so a child that fills the
                // redirected pipe cannot block both processes.
                string message = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A nonzero exit code becomes an exception carrying the trimmed stderr text, or a
                // fixed message if stderr is blank; the catch shows it and returns 1.
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "后台未启动。" : message.Trim());
            }
            return 0;
        } catch (Exception error) {
            MessageBox.Show(error.Message, "拾客工作台", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}

internal static class UpdateInstaller {
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private const string HandoffVariable = "BRINETOR_UPDATE_HANDOFF";

    internal static int Run() {
        string handoffJson = Environment.GetEnvironmentVariable(HandoffVariable);
        // Clearing the variable keeps it out of the environment inherited by the installer and the
        // relaunched executable.
        Environment.SetEnvironmentVariable(HandoffVariable, null);

        Handoff update;
        try {
            update = Json.Deserialize<Handoff>(handoffJson);
            // When the installer file is missing, this returns 1 before any report is written.
            if (update == null || !File.Exists(update.Installer)) return 1;
            using (Process current = Process.GetProcessById(update.Pid)) {
                // The ready file is written only after the process handle is obtained; if that Pid
                // no longer exists, GetProcessById throws and the catch returns 1 without a
                // report.
                File.WriteAllText(update.Ready, "ready");
                // Polls for up to 120000 ms, which is two minutes.
                if (!SpinWait.SpinUntil(() => current.HasExited, 120000)) {
                    SaveResult(update, "failed", "工作台未能在安装前退出，请重新打开工作台后重试。");
                    return 1;
                }
            }
        } catch (Exception) {
            return 1;
        }

        bool installed = false;
        try {
            string arguments = "/SP- /SILENT /NOCANCEL /NORESTART " +
                "/DIR=" + Quote(update.Directory) + " /LOG=" + Quote(update.Log);
            int exitCode = RunProcess(update.Installer, arguments, Path.GetDirectoryName(update.Installer), false);
            if (exitCode != 0) throw new InvalidOperationException("Installer exited " + exitCode);
            Release current = Json.Deserialize<Release>(File.ReadAllText(Path.Combine(update.Directory, "version.json")));
            // Stays false unless the installer exits with 0 and version.json matches both Build
            // and Version; any exception also leaves it false.
            installed = current != null && current.build == update.Build && current.version == update.Version;
        } catch (Exception) {
        }

        SaveResult(update, installed ? "completed" : "failed",
            installed ? "已更新到 v" + update.Version + "。" : "安装未完成，请在更新面板重试或查看本机安装日志。");

        try {
            string executable = Path.Combine(update.Directory, "RenmeNex.exe");
            // Hidden and awaited; a failure here overwrites the earlier report with "failed", even
            // when installation succeeded.
            if (RunProcess(executable, "--background", update.Directory, true) != 0) throw new InvalidOperationException();
        } catch (Exception) {
            SaveResult(update, "failed", "工作台未能自动启动，请从桌面打开拾客工作台。");
            return 1;
        }
        return installed ? 0 : 1;
    }

    private static int RunProcess(string file, string args, string directory, bool hidden) {
        ProcessStartInfo start = new ProcessStartInfo(file, args) {
            UseShellExecute = false,
            CreateNoWindow = hidden,
            WorkingDirectory = directory
        };
        using (Process process = Process.Start(start)) {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    private static void SaveResult(Handoff update, string phase, string message) {
        // Written as UTF-8 without a byte order mark.
        File.WriteAllText(update.Report, Json.Serialize(new {
            phase = phase,
            message = message,
            build = update.Build,
            version = update.Version
        }), new UTF8Encoding(false));
    }

    private static string Quote(string value) {
        // Doubles a trailing backslash, so C:\App\ becomes "C:\App\\" and the closing quote is not
        // read as escaped.
        return "\"" + value + (value.EndsWith("\\") ? "\\" : "") + "\"";
    }

    /// <summary>
    /// Filled from the handoff JSON by matching property names.
    /// </summary>
    public sealed class Handoff {
        public int Pid { get; set; }
        public int Build { get; set; }
        public string Version { get; set; }
        public string Directory { get; set; }
        public string Installer { get; set; }
        public string Ready { get; set; }
        public string Report { get; set; }
        public string Log { get; set; }
    }

    /// <summary>
    /// Lowercase properties bind to the build and version keys of version.json.
    /// </summary>
    public sealed class Release {
        public int build { get; set; }
        public string version { get; set; }
    }
}
