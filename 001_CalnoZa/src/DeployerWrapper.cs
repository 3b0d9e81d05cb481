using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace CalnoZa
{
    internal static class DeployerWrapper
    {
        /// <summary>
        /// Base directory with any trailing backslash removed; every sibling executable is resolved
        /// against it with Path.Combine.
        /// </summary>
        static string Dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        [DllImport("kernel32.dll")] private static extern IntPtr GetConsoleWindow();
        [DllImport("kernel32.dll")] private static extern uint GetConsoleProcessList(uint[] list, uint count);
        [DllImport("kernel32.dll")] private static extern bool FreeConsole();
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Hides the console window only when this process is the sole one attached, as with a
        /// double-click launch, so a shared terminal stays visible; it then detaches from the
        /// console in every case.
        /// </summary>
        private static void DetachConsole()
        {
            IntPtr h = GetConsoleWindow();
            if (h != IntPtr.Zero)
            {
                uint[] pids = new uint[64];
                uint n = GetConsoleProcessList(pids, 64);
                if (n == 1 && (int)pids[0] == Process.GetCurrentProcess().Id) ShowWindow(h, 0);
            }
            FreeConsole();
        }
        /// <summary>
        /// Quotes one argument by the Windows command-line rules: backslashes are counted and
        /// written plainly unless a quote follows, where they become twice the count plus one, and
        /// trailing ones are doubled so the closing quote survives. Example: a\"b gives "a\\\"b".
        /// </summary>
        private static string Quote(string a)
        {
            StringBuilder q = new StringBuilder("\"");
            int slashes = 0;
            foreach (char ch in a)
            {
                if (ch == '\\') { slashes++; continue; }
                q.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                q.Append(ch);
            }
            q.Append('\\', slashes * 2).Append('"');
            return q.ToString();
        }
        /// <summary>
        /// Every argument is quoted, even one without spaces, and separated by single spaces; an
        /// empty array gives an empty string.
        /// </summary>
        private static string Join(string[] args)
        {
            StringBuilder b = new StringBuilder();
            foreach (string a in args) { if (b.Length > 0) b.Append(' '); b.Append(Quote(a)); }
            return b.ToString();
        }

        /// <summary>
        /// Starts the settings center without waiting for it; returns 0 once it is started, or 1 if
        /// the file is missing or the start throws.
        /// </summary>
        private static int OpenCenter(string view, string action)
        {
            string center = Path.Combine(Dir, "CalnoZaCenter.exe");
            if (!File.Exists(center)) { Console.Error.WriteLine("未找到设置中心: " + center); return 1; }
            ProcessStartInfo s = new ProcessStartInfo(center,
                (view.Length > 0 ? "--view=" + view : "") + (action.Length > 0 ? " --action=" + action : ""));
            s.UseShellExecute = false;
            s.CreateNoWindow = true;
            try { Process.Start(s); }
            catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }
            return 0;
        }

        /// <summary>
        /// Blocks until the child exits and passes its exit code through; returns 1 if the file is
        /// missing or the start throws.
        /// </summary>
        private static int RunWait(string exe, string arguments)
        {
            if (!File.Exists(exe)) { Console.Error.WriteLine("未找到: " + exe); return 1; }
            ProcessStartInfo s = new ProcessStartInfo(exe, arguments);
            s.UseShellExecute = false;
            s.CreateNoWindow = true;
            try
            {
                using (Process p = Process.Start(s))
                {
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }
        }
        private static int Main(string[] args)
        {
            string real = Path.Combine(Dir, "CalnoZaDeployerEngine.exe");
            string bridge = Path.Combine(Dir, "CalnoZaBridge.exe");
            // The first argument is lowercased, so the switches match in any case.
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            // The console is kept only for a /dict subcommand, since its bridge process shares
            // this console; every other path detaches first.
            bool isDict = sub == "/dict" && args.Length > 1;
            if (!isDict) DetachConsole();  /* 双击无终端 */

            if (args.Length == 0) return OpenCenter("", "");
            if (sub == "/dict")
            {
                if (args.Length == 1) return OpenCenter("dict", "");
                /* 词库字库备份或恢复 */
                string action = args[1].ToLowerInvariant();
                string a2;
                // Maps the action to a bridge command name; an unknown action returns 1 before the
                // bridge is looked for.
                if (action == "list") a2 = "dict-list";
                else if (action == "backup") a2 = "dict-backup";
                else if (action == "restore") a2 = "dict-restore";
                else if (action == "export") a2 = "dict-export";
                else if (action == "import") a2 = "dict-import";
                else { Console.Error.WriteLine("未知 /dict 子命令: " + action); return 1; }
                // Replaces "/dict" and the action with the mapped name and keeps the rest, so
                // /dict export f.txt becomes dict-export f.txt.
                string[] na = new string[args.Length - 1];
                na[0] = a2;
                Array.Copy(args, 2, na, 1, args.Length - 2);
                if (!File.Exists(bridge)) { Console.Error.WriteLine("未找到: " + bridge); return 1; }
                ProcessStartInfo s2 = new ProcessStartInfo(bridge, Join(na));
                // CreateNoWindow is not set, so the bridge writes to the console kept above.
                s2.UseShellExecute = false;
                try { using (Process p = Process.Start(s2)) { p.WaitForExit(); return p.ExitCode; } }
                catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }
            }
            // /sync with further arguments falls through and is forwarded to the engine.
            if (sub == "/sync" && args.Length == 1) return OpenCenter("dict", "sync");
            // /install ignores any further arguments and sends only /deploy.
            if (sub == "/install") return RunWait(real, "/deploy");
            // Any other call forwards all arguments, quoted again, to the engine.
            return RunWait(real, Join(args));
        }
    }
}
