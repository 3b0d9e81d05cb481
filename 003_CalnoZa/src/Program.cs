/*
 * Command-line bridge that takes one subcommand in args[0], does one job and writes a single JSON
 * object or array to standard output, with {"error":...} and exit code 1 on failure. Option
 * toggles and state queries go straight to the resident engine process over a per-user named pipe
 * and load nothing. Status, schema and key probes, TSF activation and retiring the old web front
 * end run before the deploy lock. Dictionary, sync and deploy commands first take a named mutex,
 * boot the native Rime engine with traits built from installDir and userDir, ask the running
 * server to enter maintenance, and undo all of it in one finally block. TSF activation layers COM
 * profile calls, registry writes, a ctfmon restart and a synthesized hotkey, re-checking the
 * registry or a child-process probe after each step.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CalnoZa
{
    internal static class Program
    {
        /// <summary>
        /// WM_APP is the first message code the platform leaves to applications; the IPC codes
        /// below are offsets from it and are passed to ServerPipe.Transact, so their values must
        /// stay in step with the server.
        /// </summary>
        const uint WM_APP = 0x8000;
        /// <summary>
        /// START and END bracket the engine work in Main: START is sent only after a successful
        /// connect, and END only when START was actually sent, as tracked by holdsPipe.
        /// </summary>
        const uint IPC_START_MAINTENANCE = WM_APP + 9;
        const uint IPC_END_MAINTENANCE = WM_APP + 10;
        // 与 IPCProtocol.h 保持一致 / Must match IPCProtocol.h
        const uint IPC_ECHO = WM_APP + 1;
        const ushort ZhCnLangId = 0x0804;
        /// <summary>
        /// Both are set in Main only after toggle and optstate have returned, so those two commands
        /// run without them; every method that boots the engine reads both to build its traits
        /// paths.
        /// </summary>
        static string installDir;
        static string userDir;
        /// <summary>
        /// Static so Main's finally block can release and dispose it; it stays null for every
        /// command that returns before the lock is taken.
        /// </summary>
        static System.Threading.Mutex deployMutex = null;

        /// <summary>
        /// Writes {"error":"&lt;msg&gt;"} with no trailing newline and flushes at once so a parent
        /// reading the pipe gets the whole object; returns 1 so a caller can end with return
        /// Fail(...) and hand the exit code straight back through Main.
        /// </summary>
        static int Fail(string msg)
        {
            Console.Out.Write("{\"error\":" + Json.Str(msg) + "}");
            Console.Out.Flush();
            return 1;
        }

        /// <summary>
        /// Writes already-built JSON verbatim, without a newline; callers escape string values
        /// through Json.Str themselves and return their own exit code.
        /// </summary>
        static void Ok(string json)
        {
            Console.Out.Write(json);
            Console.Out.Flush();
        }

        /// <summary>
        /// The registry value UserDir wins over RimeUserDir; if neither is set, or the key can't be
        /// read, the user dir falls back to %APPDATA%\CalnoZa.
        /// </summary>
        static string ResolveUserDir()
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\CalnoZa"))
                {
                    if (k != null)
                    {
                        // The as-string cast makes a value of any other registry type count as
                        // unset, so a DWORD UserDir falls through to RimeUserDir.
                        string v = k.GetValue("UserDir") as string;
                        if (string.IsNullOrEmpty(v)) v = k.GetValue("RimeUserDir") as string;
                        if (!string.IsNullOrEmpty(v)) return v;
                    }
                }
            }
            catch { }
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalnoZa");
        }

        // 与 rime_engine.cc 保持一致 / Keep consistent with rime_engine.cc
        static string ProductVersion()
        {
            try
            {
                // Resolved against installDir, which Main sets before any command that calls this.
                // The pattern takes the first "imeVersion" whose value is a quoted string, so
                // "imeVersion": "X" yields X, while a numeric value, a missing file or a read
                // error drops to the fallback below.
                string manifest = System.IO.Path.Combine(installDir, @"companion\version.json");
                var m = System.Text.RegularExpressions.Regex.Match(
                    System.IO.File.ReadAllText(manifest), "\"imeVersion\"\\s*:\\s*\"([^\"]+)\"");
                if (m.Success) return m.Groups[1].Value;
            }
            catch { }
            return "1.0.4"; // 回退：当伴侣清单无法读取时 / fallback if manifest unreadable
        }

        // ---- 选项开关护栏（ASCII 模式等）/ option toggles via the resident engine process ----
        static System.Nullable<uint> PipeTransact(uint msg, uint w, uint l)
        {
            try
            {
                // The pipe name is prefixed with the current user name, so each user reaches only
                // the server listening under that name. The 600 ms connect timeout throws on
                // expiry, and the outer catch turns that into null, meaning the server could not
                // be reached.
                using (var cli = new System.IO.Pipes.NamedPipeClientStream(".",
                    Environment.UserName + "\\CalnoZaNamedPipe", System.IO.Pipes.PipeDirection.InOut))
                {
                    cli.Connect(600);
                    // Message read mode can only be set on a connected stream, hence after
                    // Connect. The request is 12 bytes in machine byte order: message code at
                    // offset 0, w at 4 and l at 8.
                    cli.ReadMode = System.IO.Pipes.PipeTransmissionMode.Message;
                    var req = new byte[12];
                    BitConverter.GetBytes((int)msg).CopyTo(req, 0);
                    BitConverter.GetBytes(w).CopyTo(req, 4);
                    BitConverter.GetBytes(l).CopyTo(req, 8);
                    cli.Write(req, 0, 12);
                    cli.Flush();
                    var rep = new byte[4];
                    int got = 0;
                    // Read may return fewer bytes than asked, so the loop keeps reading until all
                    // four reply bytes arrive; a 0 return means the server closed the pipe, and a
                    // short reply becomes null rather than a partial number.
                    while (got < 4)
                    {
                        int n = cli.Read(rep, got, 4 - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    return got == 4 ? BitConverter.ToUInt32(rep, 0) : default(System.Nullable<uint>);
                }
            }
            catch { return default(System.Nullable<uint>); }
        }

        /// <summary>
        /// A null from PipeTransact becomes the error object. Otherwise each low bit of the reply
        /// is one flag: bit 0 asciiMode, 1 asciiPunct, 2 fullShape, 3 simplified, 4 tradAvailable.
        /// For example a reply of 9 (binary 01001) gives asciiMode and simplified true and the
        /// other three false. Unlike Ok, this output line ends with a newline.
        /// </summary>
        static int PrintOptionState(System.Nullable<uint> r)
        {
            if (r == null)
                return Fail("无法连接引擎（CalnoZaServer 可能未运行，或当前没有活动输入会话）");
            uint s = r.Value;
            Console.WriteLine("{\"state\":" + s
                + ",\"asciiMode\":" + (((s & 1u) != 0) ? "true" : "false")
                + ",\"asciiPunct\":" + (((s & 2u) != 0) ? "true" : "false")
                + ",\"fullShape\":" + (((s & 4u) != 0) ? "true" : "false")
                + ",\"simplified\":" + (((s & 8u) != 0) ? "true" : "false")
                + ",\"tradAvailable\":" + (((s & 16u) != 0) ? "true" : "false") + "}");
            return 0;
        }

        [STAThread]
        static int Main(string[] args)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            // With no subcommand, the usage text itself is returned as the error JSON with exit
            // code 1.
            if (args.Length == 0)
                return Fail("用法: CalnoZaBridge.exe <dict-list|dict-backup|dict-restore|dict-export|dict-import|dict-replace|sync|deploy|status|activate|active-profile|session-probe|active-schema|type|toggle|optstate|retire-web> [参数]");
            // Lower-cased with the invariant culture, so DEPLOY and deploy are the same command;
            // the remaining arguments keep their case.
            string cmd = args[0].ToLowerInvariant();

            // 护栏：选项开关只经常驻引擎进程切换，不加载引擎、不部署。
            if (cmd == "toggle")
            {
                // Any unsigned number parses and is forwarded unchanged as w; the 0 to 3 range
                // shown in the usage isn't checked here, so the server decides what other values
                // do.
                if (args.Length < 2)
                    return Fail("用法: toggle <0=英文输入|1=英文标点|2=全角|3=繁体>");
                uint option;
                if (!uint.TryParse(args[1], out option))
                    return Fail("用法: toggle <0=英文输入|1=英文标点|2=全角|3=繁体>");
                // Sends message code 32785 with the option number as w, and the 4-byte reply is
                // printed as the resulting option state. Like optstate below, this returns before
                // the install directory, DLL path and deploy mutex are touched, so it works while
                // a deploy holds the lock.
                return PrintOptionState(PipeTransact(32785u, option, 0u));
            }

            if (cmd == "optstate")
            {
                return PrintOptionState(PipeTransact(32786u, 0u, 0u));
            }

            // Everything from here on needs the install and user directories. BaseDirectory ends
            // with a backslash, which is trimmed so the paths built with Path.Combine and reported
            // in JSON have no trailing separator.
            installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            userDir = ResolveUserDir();
            // P/Invoke loads a native library on its first call, so setting the DLL search
            // directory before any command calls Native.rime_get_api makes that load look in the
            // install directory.
            Native.SetDllDirectory(installDir);

            if (cmd == "status")
            {
                // Only a connect test plus an echo whose reply is ignored; serverRunning reflects
                // the connect alone, and the engine is never loaded.
                using (var probe = new ServerPipe())
                {
                    bool running = probe.TryConnect();
                    if (running) probe.Transact(IPC_ECHO, 0, 0);
                    Ok("{\"serverRunning\":" + (running ? "true" : "false")
                        + ",\"userDir\":" + Json.Str(userDir)
                        + ",\"installDir\":" + Json.Str(installDir) + "}");
                }
                return 0;
            }

            // 不部署地汇报引擎当前活动方案（UI 要即时反映外站切换）/ report the engine's live active schema without deploying (live status)
            if (cmd == "session-probe")
                return SessionProbe();
            // These probes don't take the deploy mutex and can run alongside a deploy;
            // active-schema and type boot their own engine instance and rely on installDir and
            // userDir being set above, while session-probe uses COM only.
            if (cmd == "active-schema")
                return ActiveSchemaReport();
            if (cmd == "type")
                return TypeProbe(args);

            // Both go through TsfProfile; only activate changes anything, while active-profile
            // just reports the current state and always exits 0.
            if (cmd == "activate" || cmd == "active-profile")
                return TsfProfile(cmd == "activate");

            if (cmd == "retire-web")
            {
                // 停用旧的本地网页端：结束其 powershell 进程、删除 center.json，并结束旧托盘程序。
                try
                {
                    // center.json lives in userDir, and its "pid" field identifies the old
                    // process. The first run of digits after "pid": is taken, so {"pid": 4321}
                    // gives 4321.
                    string oldCenter = System.IO.Path.Combine(userDir, "center.json");
                    if (System.IO.File.Exists(oldCenter))
                    {
                        var pid = System.Text.RegularExpressions.Regex.Match(
                            System.IO.File.ReadAllText(oldCenter), "\"pid\"\\s*:\\s*(\\d+)");
                        if (pid.Success)
                        {
                            try
                            {
                                using (var proc = System.Diagnostics.Process.GetProcessById(int.Parse(pid.Groups[1].Value)))
                                {
                                    // The process is killed only if its name contains
                                    // "powershell", ignoring case, so a pid that now belongs to
                                    // some other program is left alone; the 400 ms pause lets the
                                    // killed process exit before its file is deleted.
                                    if (proc.ProcessName.IndexOf("powershell", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        proc.Kill();
                                        System.Threading.Thread.Sleep(400);
                                    }
                                }
                            }
                            catch { }
                        }
                        // Deleted whether or not a pid was found or killed; a parse failure, such
                        // as digits too large for int, or a failed kill is swallowed by the inner
                        // catch and still reaches this delete.
                        System.IO.File.Delete(oldCenter);
                    }
                }
                catch { }
                // Runs even if handling center.json threw, every kill failure is ignored, and so
                // the command always reports retired:true.
                foreach (var p in System.Diagnostics.Process.GetProcessesByName("CalnoZaTray"))
                {
                    try { p.Kill(); } catch { }
                }
                Ok("{\"retired\":true}");
                return 0;
            }

            // 部署/词典任务互斥（在加载 Rime 前避免两个任务同时持有用户目录）/ mutual exclusion between deploy and dictionary tasks
            deployMutex = new System.Threading.Mutex(false, "CalnoZaDeployerMutex");
            bool locked = false;
            try { locked = deployMutex.WaitOne(TimeSpan.FromSeconds(30)); }
            catch (System.Threading.AbandonedMutexException) { locked = true; }
            if (!locked) return Fail("另一项部署/词典任务正在进行，请稍后再试");

            // State the finally block uses to undo exactly what was done: holdsPipe records that
            // START_MAINTENANCE was sent, initialized that the deployer finished initializing,
            // traits and strings the unmanaged memory handed to the engine.
            var pipe = new ServerPipe();
            bool holdsPipe = false;
            RimeApi api = default(RimeApi);
            bool initialized = false;
            IntPtr traits = IntPtr.Zero;
            var strings = new System.Collections.Generic.List<IntPtr>();
            try
            {
                // The user directory must exist before setup, since the engine is pointed at it as
                // user_data_dir.
                Directory.CreateDirectory(userDir);

                // A zero pointer returns the error here, and the finally block still runs,
                // releasing the mutex while initialized stays false so finalize is skipped. A DLL
                // that can't be found throws instead and is reported through the catch below with
                // the exception message.
                IntPtr apiPtr = Native.rime_get_api();
                if (apiPtr == IntPtr.Zero) return Fail("无法加载 calnoza-core.dll（请确认输入法已正确安装）");
                // Copies the engine's function table into a managed struct; entries equal to
                // IntPtr.Zero mean the engine lacks that function, which is checked for run_task,
                // finalize and the free functions.
                api = (RimeApi)Marshal.PtrToStructure(apiPtr, typeof(RimeApi));

                var t = new RimeTraits();
                // Rime structs carry their own size in a leading int that doesn't count itself,
                // hence SizeOf minus 4; the engine reads only as many fields as data_size covers.
                t.data_size = Marshal.SizeOf(typeof(RimeTraits)) - 4;
                // Each UTF-8 string is recorded in strings and freed only in finally, after
                // finalize, because the engine holds these pointers through the traits while it
                // runs.
                t.shared_data_dir = Utf8.Alloc(Path.Combine(installDir, "data")); strings.Add(t.shared_data_dir);
                t.user_data_dir = Utf8.Alloc(userDir); strings.Add(t.user_data_dir);
                t.distribution_name = Utf8.Alloc("CalnoZa"); strings.Add(t.distribution_name);
                t.distribution_code_name = Utf8.Alloc("CalnoZa"); strings.Add(t.distribution_code_name);
                t.distribution_version = Utf8.Alloc(ProductVersion()); strings.Add(t.distribution_version);
                t.app_name = Utf8.Alloc("calnoza"); strings.Add(t.app_name);
                t.modules = IntPtr.Zero;
                t.min_log_level = 2;
                t.log_dir = Utf8.Alloc(""); strings.Add(t.log_dir);
                // prebuilt_data_dir reuses the shared_data_dir pointer and is not added to
                // strings, so that buffer is freed exactly once.
                t.prebuilt_data_dir = t.shared_data_dir;
                t.staging_dir = IntPtr.Zero;

                // The struct is copied to unmanaged memory because setup takes a pointer; false as
                // the last StructureToPtr argument suits freshly allocated memory that holds
                // nothing to release.
                traits = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RimeTraits)));
                Marshal.StructureToPtr(t, traits, false);

                Native.Fn<Native.SetupFn>(api.setup)(traits);
                // Maintenance is requested only after setup and only if the resident server
                // answers; if it doesn't, the task proceeds without it, and holdsPipe stays false
                // so no END is sent later.
                if (pipe.TryConnect())
                {
                    pipe.Transact(IPC_START_MAINTENANCE, 0, 0);
                    holdsPipe = true;
                }
                // deployer_initialize gets a null pointer and works from the traits already given
                // to setup; initialized is set only after it returns, so a throw here skips
                // finalize.
                Native.Fn<Native.SetupFn>(api.deployer_initialize)(IntPtr.Zero);
                initialized = true;
                // 运行前先升级用户资料，转换正式格式并准备词典重建
                // Upgrade user data before running, convert to official format and prepare for dictionary rebuild
                if (api.run_task != IntPtr.Zero)
                {
                    // The installation_update task runs before every subcommand here, but only
                    // when the engine exposes run_task; the task name is freed right after the
                    // call, whether or not it throws.
                    IntPtr taskName = Utf8.Alloc("installation_update");
                    try { Native.Fn<Native.RunTaskFn>(api.run_task)(taskName); }
                    finally { Utf8.Free(taskName); }
                }

                switch (cmd)
                {
                    // Arity is checked exactly: dict-backup and dict-restore take one argument,
                    // export, import and replace take two, and extra arguments are an error. Each
                    // handler writes its own JSON, and its return value becomes the exit code.
                    case "dict-list": return DictList(api);
                    case "dict-backup":
                        if (args.Length != 2) return Fail("用法: dict-backup <词典名>");
                        return DictBackup(api, args[1]);
                    case "dict-restore":
                        if (args.Length != 2) return Fail("用法: dict-restore <快照文件>");
                        return DictRestore(api, args[1]);
                    case "dict-export":
                        if (args.Length != 3) return Fail("用法: dict-export <词典名> <文本文件>");
                        return DictExport(api, args[1], args[2]);
                    case "dict-import":
                        if (args.Length != 3) return Fail("用法: dict-import <词典名> <文本文件>");
                        return DictImport(api, args[1], args[2]);
                    case "dict-replace":
                        if (args.Length != 3) return Fail("用法: dict-replace <词典名> <文本文件>");
                        return DictReplace(api, args[1], args[2]);
                    case "sync": return DoSync(api);
                    case "deploy": return DoDeploy(api);
                    default:
                        // An unknown subcommand is only detected here, after the mutex was taken
                        // and the engine set up, and the finally block still tears all of that
                        // down.
                        return Fail("未知子命令: " + cmd);
                }
            }
            catch (Exception ex)
            {
                // Any exception from setup or a handler, including the levers lookups, becomes the
                // error JSON with exit code 1; the finally block runs in either case.
                return Fail(ex.Message);
            }
            finally
            {
                // Teardown order: finalize the engine first, then release the mutex so the next
                // task can start, then end maintenance on the server, then free the traits and
                // strings, which must outlive the engine that points into them.
                if (initialized && api.finalize != IntPtr.Zero)
                {
                    try { Native.Fn<Native.VoidFn>(api.finalize)(); } catch { }
                }
                if (deployMutex != null)
                {
                    // ReleaseMutex is called only when this thread owns the mutex; calling it
                    // without ownership throws, and any error here is swallowed.
                    if (locked) { try { deployMutex.ReleaseMutex(); } catch { } }
                    deployMutex.Dispose();
                    deployMutex = null;
                }
                if (holdsPipe)
                {
                    try { pipe.Transact(IPC_END_MAINTENANCE, 0, 0); } catch { }
                }
                pipe.Dispose();
                if (traits != IntPtr.Zero) Marshal.FreeHGlobal(traits);
                foreach (var p in strings) Utf8.Free(p);
            }
        }

        // 只读查询当前活动方案，绝不触发部署或维护服务。
        // Read-only schema report with hard 1020-byte context/status bounds.
        static int ActiveSchemaReport()
        {
            IntPtr apiPtr = Native.rime_get_api();
            if (apiPtr == IntPtr.Zero) return Fail("无法加载 calnoza-core.dll（请确认输入法已正确安装）");
            RimeApi api = (RimeApi)Marshal.PtrToStructure(apiPtr, typeof(RimeApi));
            var strings = new System.Collections.Generic.List<IntPtr>();
            IntPtr traits = IntPtr.Zero;
            bool ok = false;
            try
            {
                // Traits are built exactly as in Main from installDir and userDir, but there is no
                // deploy mutex and no maintenance request to the server.
                var t = new RimeTraits();
                t.data_size = Marshal.SizeOf(typeof(RimeTraits)) - 4;
                t.shared_data_dir = Utf8.Alloc(Path.Combine(installDir, "data")); strings.Add(t.shared_data_dir);
                t.user_data_dir = Utf8.Alloc(userDir); strings.Add(t.user_data_dir);
                t.distribution_name = Utf8.Alloc("CalnoZa"); strings.Add(t.distribution_name);
                t.distribution_code_name = Utf8.Alloc("CalnoZa"); strings.Add(t.distribution_code_name);
                t.distribution_version = Utf8.Alloc(ProductVersion()); strings.Add(t.distribution_version);
                t.app_name = Utf8.Alloc("calnoza"); strings.Add(t.app_name);
                t.modules = IntPtr.Zero;
                t.min_log_level = 2;
                t.log_dir = Utf8.Alloc(""); strings.Add(t.log_dir);
                t.prebuilt_data_dir = t.shared_data_dir;
                t.staging_dir = IntPtr.Zero;
                traits = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RimeTraits)));
                Marshal.StructureToPtr(t, traits, false);
                Native.Fn<Native.SetupFn>(api.setup)(traits);
                // 只读初始化：运行中引擎可能持有维护锁，绝不能走会等锁的 deployer_initialize
                // Read-only init: the running engine may hold the maintenance lock; never use deployer_initialize (it blocks on the lock)
                Native.Fn<Native.SetupFn>(api.initialize)(traits);
                ok = true;

                UIntPtr session = Native.Fn<Native.SessionIdFn>(api.create_session)();
                if (session == UIntPtr.Zero) return Fail("无法创建输入会话");
                // A zeroed 1024-byte buffer serves as the status struct: data_size 1020 is the
                // buffer size minus the size field itself, and zeroing makes unset fields read as
                // null pointers and zeros.
                IntPtr status = Marshal.AllocHGlobal(1024);
                try
                {
                    for (int i = 0; i < 1024; i++) Marshal.WriteByte(status, i, 0);
                    Marshal.WriteInt32(status, 1020);
                    int got = Native.Fn<Native.SessionIdPtrFn>(api.get_status)(session, status);
                    string schema = "";
                    if (got != 0)
                    {
                        // The schema id pointer is the first field after the int size; on 64-bit
                        // it is aligned to offset 8, leaving 4 padding bytes, and on 32-bit it
                        // sits at offset 4. The ?? fallback turns a null result from Utf8.Read
                        // into an empty string.
                        IntPtr idPtr = Marshal.ReadIntPtr(status, IntPtr.Size == 8 ? 8 : 4);
                        schema = Utf8.Read(idPtr) ?? "";
                    }
                    // The session is destroyed before output; if get_status returned 0, the schema
                    // is reported as an empty string rather than as an error.
                    Native.Fn<Native.SessionIdArgFn>(api.destroy_session)(session);
                    Ok("{\"schema\":" + Json.Str(schema) + "}");
                    return 0;
                }
                finally { Marshal.FreeHGlobal(status); }
            }
            catch (Exception ex)
            {
                return Fail(ex.Message);
            }
            finally
            {
                // finalize runs only once initialize was reached; traits and strings are freed
                // after it, in the same order as in Main.
                if (ok && api.finalize != IntPtr.Zero)
                {
                    try { Native.Fn<Native.VoidFn>(api.finalize)(); } catch { }
                }
                if (traits != IntPtr.Zero) Marshal.FreeHGlobal(traits);
                foreach (var p in strings) { IntPtr q = p; Utf8.Free(q); }
            }
        }

        // 按键序列测试工具：仅读取不提交，指定方案 + 按键序列，报出预编辑和候选译文
        // Key-sequence probe (read-only, no commit): selects the schema, runs the keys, and reports preedit and candidates.
        // 除非显式指定 --commit，测试完成后清空上下文，确保不留下状态
        static int TypeProbe(string[] args)
        {
            if (args.Length < 2) return Fail("用法: type <按键序列> [方案id] [--commit]");
            string keys = args[1];
            string schema = null;
            bool commit = false;
            // Every argument after the key sequence is either --commit or a schema id, and the
            // last non-flag one wins: type abc s1 --commit s2 selects s2 and commits.
            for (int a = 2; a < args.Length; a++)
            {
                if (args[a] == "--commit") commit = true;
                else schema = args[a];
            }
            IntPtr apiPtr = Native.rime_get_api();
            if (apiPtr == IntPtr.Zero) return Fail("无法加载 calnoza-core.dll（请确认输入法已正确安装）");
            RimeApi api = (RimeApi)Marshal.PtrToStructure(apiPtr, typeof(RimeApi));
            var strings = new System.Collections.Generic.List<IntPtr>();
            IntPtr traits = IntPtr.Zero;
            bool booted = false;
            UIntPtr session = UIntPtr.Zero;
            try
            {
                var t = new RimeTraits();
                t.data_size = Marshal.SizeOf(typeof(RimeTraits)) - 4;
                t.shared_data_dir = Utf8.Alloc(Path.Combine(installDir, "data")); strings.Add(t.shared_data_dir);
                t.user_data_dir = Utf8.Alloc(userDir); strings.Add(t.user_data_dir);
                t.distribution_name = Utf8.Alloc("CalnoZa"); strings.Add(t.distribution_name);
                t.distribution_code_name = Utf8.Alloc("CalnoZa"); strings.Add(t.distribution_code_name);
                t.distribution_version = Utf8.Alloc(ProductVersion()); strings.Add(t.distribution_version);
                t.app_name = Utf8.Alloc("calnoza"); strings.Add(t.app_name);
                t.modules = IntPtr.Zero;
                t.min_log_level = 2;
                t.log_dir = Utf8.Alloc(""); strings.Add(t.log_dir);
                t.prebuilt_data_dir = t.shared_data_dir;
                t.staging_dir = IntPtr.Zero;
                traits = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RimeTraits)));
                Marshal.StructureToPtr(t, traits, false);
                Native.Fn<Native.SetupFn>(api.setup)(traits);
                Native.Fn<Native.SetupFn>(api.initialize)(traits);
                booted = true;

                // session is declared outside the try so the finally block can destroy it when an
                // early return or an exception leaves it open.
                session = Native.Fn<Native.SessionIdFn>(api.create_session)();
                if (session == UIntPtr.Zero) return Fail("无法创建输入会话");
                if (schema != null)
                {
                    IntPtr sp = Utf8.Alloc(schema);
                    int ok;
                    // select_schema returns 0 on failure; the schema string is freed before the
                    // result is checked.
                    try { ok = Native.Fn<Native.SessionIdPtrFn>(api.select_schema)(session, sp); }
                    finally { Utf8.Free(sp); }
                    if (ok == 0) return Fail("无法选择方案: " + schema);
                }
                // The whole key string goes to the engine's key-sequence simulator; its result is
                // not inspected, and what the engine made of the keys is read back from the
                // context below.
                IntPtr kp = Utf8.Alloc(keys);
                try { Native.Fn<Native.SessionIdPtrFn>(api.simulate_key_sequence)(session, kp); }
                finally { Utf8.Free(kp); }

                // 读取预编辑和候选 / Read the preedit and candidates.
                // IntPtr.Size 保持 x86/x64 布局可移植 / IntPtr.Size keeps the x86/x64 layout portable.
                string preedit = "";
                var cs = new System.Text.StringBuilder();
                IntPtr cmem = Marshal.AllocHGlobal(1024);
                try
                {
                    // Zeroed buffer with data_size 1020, as for the status in ActiveSchemaReport;
                    // RimeContext is marshalled out of it only when get_context reports success.
                    for (int i = 0; i < 1024; i++) Marshal.WriteByte(cmem, i, 0);
                    Marshal.WriteInt32(cmem, 1020);
                    if (Native.Fn<Native.SessionIdPtrFn>(api.get_context)(session, cmem) != 0)
                    {
                        var ctx = (RimeContext)Marshal.PtrToStructure(cmem, typeof(RimeContext));
                        preedit = Utf8.Read(ctx.composition.preedit) ?? "";
                        int n = ctx.menu.num_candidates;
                        // Candidates form a contiguous array, so entry i sits at candidates + i ×
                        // stride; with a stride of 24, entry 2 starts 48 bytes in. A null array
                        // pointer stops the loop even when num_candidates is positive.
                        int cStride = Marshal.SizeOf(typeof(RimeCandidate));
                        for (int i = 0; i < n && ctx.menu.candidates != IntPtr.Zero; i++)
                        {
                            var cand = (RimeCandidate)Marshal.PtrToStructure(
                                ctx.menu.candidates + i * cStride, typeof(RimeCandidate));
                            if (i > 0) cs.Append(',');
                            // Every string is copied into managed memory here, before free_context
                            // releases what the engine attached to the context.
                            cs.Append("{\"text\":").Append(Json.Str(Utf8.Read(cand.text) ?? ""))
                              .Append(",\"comment\":").Append(Json.Str(Utf8.Read(cand.comment) ?? ""))
                              .Append('}');
                        }
                    }
                }
                finally
                {
                    // free_context is called on the same buffer before it is returned to the heap,
                    // so the engine releases the strings it attached; the call is skipped when the
                    // engine lacks that function.
                    if (api.free_context != IntPtr.Zero)
                        Native.Fn<Native.FreeStructFn>(api.free_context)(cmem);
                    Marshal.FreeHGlobal(cmem);
                }

                string committed = null;
                if (commit)
                {
                    // 通过空格选择首选，得到真实上屏文本 / Pick the first candidate with Space to get the real commit text.
                    IntPtr sp = Utf8.Alloc(" ");
                    try { Native.Fn<Native.SessionIdPtrFn>(api.simulate_key_sequence)(session, sp); }
                    finally { Utf8.Free(sp); }
                    // The commit struct holds an int size and then the text pointer, so 256 bytes
                    // with data_size 252 is enough; the pointer sits at offset IntPtr.Size, which
                    // is 8 on 64-bit after padding and 4 on 32-bit. committed stays null when
                    // nothing was committed.
                    IntPtr cm = Marshal.AllocHGlobal(256);
                    try
                    {
                        for (int i = 0; i < 256; i++) Marshal.WriteByte(cm, i, 0);
                        Marshal.WriteInt32(cm, 252);
                        if (Native.Fn<Native.SessionIdPtrFn>(api.get_commit)(session, cm) != 0)
                            committed = Utf8.Read(Marshal.ReadIntPtr(cm, IntPtr.Size));
                    }
                    finally
                    {
                        if (api.free_commit != IntPtr.Zero)
                            Native.Fn<Native.FreeStructFn>(api.free_commit)(cm);
                        Marshal.FreeHGlobal(cm);
                    }
                }
                // Destroyed here and then zeroed so the finally block doesn't destroy it a second
                // time.
                Native.Fn<Native.SessionIdArgFn>(api.destroy_session)(session);
                session = UIntPtr.Zero;
                // commit is JSON null when --commit was absent or the engine produced no commit
                // text; candidates is the array text built above, which may be empty.
                Ok("{\"keys\":" + Json.Str(keys)
                   + ",\"schema\":" + Json.Str(schema ?? "")
                   + ",\"preedit\":" + Json.Str(preedit)
                   + ",\"candidates\":[" + cs.ToString() + "]"
                   + ",\"commit\":" + (committed == null ? "null" : Json.Str(committed)) + "}");
                return 0;
            }
            catch (Exception ex)
            {
                return Fail(ex.Message);
            }
            finally
            {
                if (session != UIntPtr.Zero)
                {
                    try { Native.Fn<Native.SessionIdArgFn>(api.destroy_session)(session); } catch { }
                }
                if (booted && api.finalize != IntPtr.Zero)
                {
                    try { Native.Fn<Native.VoidFn>(api.finalize)(); } catch { }
                }
                if (traits != IntPtr.Zero) Marshal.FreeHGlobal(traits);
                foreach (var p in strings) Utf8.Free(p);
            }
        }

        // ---- librime-levers 词典管理 / dictionary management (via the levers module API) ----

        static IntPtr Levers(RimeApi api)
        {
            // Looks up the module registered as "levers", reads its get_api pointer and returns
            // the levers function table; either lookup failing throws, and Main's catch reports
            // that as the error JSON.
            IntPtr namePtr = Utf8.Alloc("levers");
            IntPtr mod;
            try { mod = Native.Fn<Native.FindModuleFn>(api.find_module)(namePtr); }
            finally { Utf8.Free(namePtr); }
            if (mod == IntPtr.Zero) throw new InvalidOperationException("rime levers 模块不可用");
            var m = (RimeModule)Marshal.PtrToStructure(mod, typeof(RimeModule));
            IntPtr a = Native.Fn<Native.GetApiFn>(m.get_api)();
            if (a == IntPtr.Zero) throw new InvalidOperationException("rime levers API 不可用");
            return a;
        }

        static int DictList(RimeApi api)
        {
            var lv = (RimeLeversApi)Marshal.PtrToStructure(Levers(api), typeof(RimeLeversApi));
            var it = new RimeUserDictIterator();
            // An iterator that fails to initialize is treated as having no user dictionaries, and
            // an empty array is printed rather than an error.
            if (Native.Fn<Native.IterInitFn>(lv.user_dict_iterator_init)(ref it) == 0)
            {
                Ok("[]");
                return 0;
            }
            var names = new System.Collections.Generic.List<string>();
            try
            {
                IntPtr np;
                // next_user_dict returns one name per call and null at the end; the iterator is
                // destroyed in finally even if reading a name throws.
                while ((np = Native.Fn<Native.NextDictFn>(lv.next_user_dict)(ref it)) != IntPtr.Zero)
                    names.Add(Utf8.Read(np));
            }
            finally
            {
                Native.Fn<Native.IterDestroyFn>(lv.user_dict_iterator_destroy)(ref it);
            }
            Ok(Json.Arr(names));
            return 0;
        }

        static int DictBackup(RimeApi api, string dict)
        {
            var lv = (RimeLeversApi)Marshal.PtrToStructure(Levers(api), typeof(RimeLeversApi));
            IntPtr namePtr = Utf8.Alloc(dict);
            int ok;
            try { ok = Native.Fn<Native.DictNameFn>(lv.backup_user_dict)(namePtr); }
            finally { Utf8.Free(namePtr); }
            // backup_user_dict returns 0 on failure. The engine doesn't return the snapshot path;
            // it is rebuilt here from the sync directory and the dictionary name, so dictionary
            // abc gives <syncdir>\abc.userdb.txt.
            if (ok == 0) return Fail("备份词典失败: " + dict);
            // 快照写入同步目录，这里汇报其路径 / The snapshot goes to the sync directory; report its path.
            IntPtr dp = Marshal.AllocHGlobal(1024);
            string path;
            try
            {
                // The engine writes the sync directory into a caller-supplied 1024-byte buffer
                // whose size is passed alongside it.
                Native.Fn<Native.SyncDirFn>(api.get_user_data_sync_dir)(dp, (IntPtr)1024);
                path = Utf8.Read(dp);
            }
            finally { Marshal.FreeHGlobal(dp); }
            string snapshot = Path.Combine(path, dict + ".userdb.txt");
            Ok("{\"path\":" + Json.Str(snapshot) + "}");
            return 0;
        }

        static int DictRestore(RimeApi api, string file)
        {
            // The existence check runs before the levers lookup, so a missing snapshot fails
            // without touching the levers API.
            if (!File.Exists(file)) return Fail("快照文件不存在: " + file);
            var lv = (RimeLeversApi)Marshal.PtrToStructure(Levers(api), typeof(RimeLeversApi));
            IntPtr fp = Utf8.Alloc(file);
            int ok;
            try { ok = Native.Fn<Native.DictNameFn>(lv.restore_user_dict)(fp); }
            finally { Utf8.Free(fp); }
            if (ok == 0) return Fail("恢复词典快照失败");
            Ok("{\"restored\":true}");
            return 0;
        }

        static int DictExport(RimeApi api, string dict, string file)
        {
            var lv = (RimeLeversApi)Marshal.PtrToStructure(Levers(api), typeof(RimeLeversApi));
            IntPtr dp = Utf8.Alloc(dict);
            IntPtr fp = Utf8.Alloc(file);
            int count;
            try { count = Native.Fn<Native.DictFileFn>(lv.export_user_dict)(dp, fp); }
            finally { Utf8.Free(dp); Utf8.Free(fp); }
            // Only a negative count is a failure; zero is a valid export of an empty dictionary
            // and still reports success with the target path.
            if (count < 0) return Fail("导出词典失败: " + dict);
            Ok("{\"count\":" + count + ",\"path\":" + Json.Str(file) + "}");
            return 0;
        }

        static int DictImport(RimeApi api, string dict, string file)
        {
            // Same existence check as restore; the count from import_user_dict is reported as it
            // is, and only a negative value counts as an error.
            if (!File.Exists(file)) return Fail("导入文件不存在: " + file);
            var lv = (RimeLeversApi)Marshal.PtrToStructure(Levers(api), typeof(RimeLeversApi));
            IntPtr dp = Utf8.Alloc(dict);
            IntPtr fp = Utf8.Alloc(file);
            int count;
            try { count = Native.Fn<Native.DictFileFn>(lv.import_user_dict)(dp, fp); }
            finally { Utf8.Free(dp); Utf8.Free(fp); }
            if (count < 0) return Fail("导入词典失败: " + dict);
            Ok("{\"count\":" + count + "}");
            return 0;
        }

        // 安全整理词典：保存前先自动备份，写入失败自动回滚
        // Safe dictionary tidy: back up first before saving, then restore on failure
        static int DictReplace(RimeApi api, string dict, string file)
        {
            // The name becomes a directory under userDir, so only letters, digits, underscore, dot
            // and hyphen are allowed, and "." and "..", which that pattern would accept, are
            // rejected so the path stays inside userDir.
            if (string.IsNullOrEmpty(dict) || !System.Text.RegularExpressions.Regex.IsMatch(dict, @"^[A-Za-z0-9_.-]+$") || dict == "." || dict == "..")
                return Fail("词典名不合法: " + dict);
            if (!File.Exists(file)) return Fail("词条文件不存在: " + file);
            // Empty files and files over 64 MiB (67,108,864 bytes) are refused before anything is
            // parsed or backed up.
            long size = new FileInfo(file).Length;
            if (size == 0) return Fail("词条文件为空");
            if (size > 64L * 1024 * 1024) return Fail("词条文件过大（上限 64MB）");

            // expected is the number of entry lines; -1 means the text couldn't be parsed fully,
            // and nothing has been changed yet.
            int expected = CountDictEntries(file);
            if (expected < 0) return Fail("词条文本格式异常：每行应为 词条<TAB>编码[<TAB>权重]");

            // The user database is a directory named <dict>.userdb; hasOld decides whether
            // anything has to be backed up and moved aside.
            string db = Path.Combine(userDir, dict + ".userdb");
            bool hasOld = Directory.Exists(db);
            string backupInfo = "";

            // 1) 写入前快照：备份失败就停止（迁移安全规则：没有备份就不准改）
            // 1) Pre-write snapshot: stop if the backup fails (migration rule: no backup, no change)
            if (hasOld)
            {
                var lv = (RimeLeversApi)Marshal.PtrToStructure(Levers(api), typeof(RimeLeversApi));
                IntPtr np = Utf8.Alloc(dict);
                int ok;
                try { ok = Native.Fn<Native.DictNameFn>(lv.backup_user_dict)(np); }
                finally { Utf8.Free(np); }
                if (ok == 0) return Fail("保存前自动备份失败，已取消写入: " + dict);
                // backupInfo is only the reported snapshot path, rebuilt from the sync directory;
                // it stays empty when there was no old database.
                backupInfo = Path.Combine(GetSyncDir(api), dict + ".userdb.txt");
            }

            // 2) 暂存旧库而不是原地覆盖；写入失败即从暂存恢复
            // 2) Move the old one aside rather than overwriting in place; restore it on failure
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
            // The aside name appends .bak- and a local timestamp down to milliseconds to the
            // database name, which CleanupOldBackups later matches with its .bak-* pattern.
            string aside = db + ".bak-" + stamp;
            // The move is retried up to 15 times, 200 ms apart, so a briefly held database gets
            // about 2.8 s to free up; if it never moves, the snapshot from step 1 already exists
            // and nothing is written.
            if (hasOld && !MoveDir(db, aside, 15))
                return Fail("用户词库正被占用，暂时无法写入；已自动备份，请稍后重试");

            try
            {
                var lv2 = (RimeLeversApi)Marshal.PtrToStructure(Levers(api), typeof(RimeLeversApi));
                IntPtr dp = Utf8.Alloc(dict);
                IntPtr fp = Utf8.Alloc(file);
                int count;
                // The import runs with the old directory no longer at db, and any throw from here
                // on, including a failed levers lookup, goes to the rollback below.
                try { count = Native.Fn<Native.DictFileFn>(lv2.import_user_dict)(dp, fp); }
                finally { Utf8.Free(dp); Utf8.Free(fp); }
                if (count < 0) throw new Exception("引擎写入失败");
                // A file with at least one entry that imports zero entries counts as a failure,
                // while an all-comment file (expected 0) that imports 0 is accepted.
                if (expected > 0 && count == 0) throw new Exception("引擎未写入任何词条");
                // Pruning happens only after a successful write and counts the aside directory
                // just made, so at most three .bak- directories remain.
                CleanupOldBackups(db, 3);
                Ok("{\"count\":" + count + ",\"expected\":" + expected
                   + ",\"backup\":" + Json.Str(backupInfo) + ",\"aside\":"
                   + Json.Str(hasOld ? aside : "") + "}");
                return 0;
            }
            catch (Exception ex)
            {
                // Rollback: whatever the failed import left at db is deleted with retries, then
                // the aside copy is moved back; if that move fails, the error tells the user where
                // the old database still is.
                DeleteDir(db, 15);
                if (hasOld && !MoveDir(aside, db, 15))
                    return Fail("写入失败且回滚未完成：原词库保留在 " + aside + "（" + ex.Message + "）");
                return Fail("写入未完成，已回滚原词库：" + ex.Message);
            }
        }

        static string GetSyncDir(RimeApi api)
        {
            IntPtr dp = Marshal.AllocHGlobal(1024);
            try
            {
                Native.Fn<Native.SyncDirFn>(api.get_user_data_sync_dir)(dp, (IntPtr)1024);
                return Utf8.Read(dp);
            }
            finally { Marshal.FreeHGlobal(dp); }
        }

        // 小型异步锁可能随时刻开启又关闭，所以重试而不是一次失败
        // Tiny async locks may open and close over time, so retry rather than fail once
        static bool MoveDir(string from, string to, int tries)
        {
            // Every attempt that throws, for any reason, is retried; the sleep is skipped after
            // the last attempt, so 15 tries wait at most 14 × 200 ms.
            for (int i = 0; i < tries; i++)
            {
                try { Directory.Move(from, to); return true; }
                catch { if (i + 1 < tries) System.Threading.Thread.Sleep(200); }
            }
            return false;
        }

        static void DeleteDir(string path, int tries)
        {
            // A missing directory counts as done. If every attempt fails the method simply
            // returns, giving the caller no failure signal.
            if (!Directory.Exists(path)) return;
            for (int i = 0; i < tries; i++)
            {
                try { Directory.Delete(path, true); return; }
                catch { if (i + 1 < tries) System.Threading.Thread.Sleep(200); }
            }
        }

        // 数词典条目。格式异常返回 -1：没有彻底读懂就不许写词典
        // Count dictionary entries. Malformed input returns -1: never write a dictionary that wasn't fully understood
        static int CountDictEntries(string file)
        {
            try
            {
                // The whole file is read as UTF-8; any read error also returns -1.
                string[] lines = File.ReadAllLines(file, System.Text.Encoding.UTF8);
                int n = 0;
                foreach (string raw in lines)
                {
                    string line = raw.TrimEnd('\r');
                    // Blank lines and lines starting with # are skipped; every other line needs at
                    // least two tab-separated columns with non-blank text and code. "词\tci\t5"
                    // counts as one entry, while "词 ci" with spaces, or a line holding only
                    // spaces, makes the whole file return -1.
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] cols = line.Split('\t');
                    if (cols.Length < 2 || cols[0].Trim().Length == 0 || cols[1].Trim().Length == 0)
                        return -1;
                    n++;
                }
                return n;
            }
            catch { return -1; }
        }

        // 只保留最近几份自动备份 / Keep only the most recent automatic backups.
        static void CleanupOldBackups(string db, int keep)
        {
            try
            {
                // Backups are siblings of the database directory named <db name>.bak-*. Sorting
                // newest first by last-write time and deleting from index keep onward leaves the
                // newest keep; with five backups and keep 3, the two oldest go. Each delete gets
                // two tries, and all errors are ignored.
                string parent = Path.GetDirectoryName(db);
                string pattern = Path.GetFileName(db) + ".bak-*";
                var dirs = new System.Collections.Generic.List<string>(
                    Directory.GetDirectories(parent, pattern));
                dirs.Sort(delegate(string a, string b)
                    { return Directory.GetLastWriteTimeUtc(b).CompareTo(Directory.GetLastWriteTimeUtc(a)); });
                for (int i = keep; i < dirs.Count; i++) DeleteDir(dirs[i], 2);
            }
            catch { }
        }

        // 规则 2：先把当前部署的规范同步目录合并进用户资料，再生成资料包
        // Rule 2: merge the current deployment's canonical sync directory into user data first, then build the data package
        static int DoSync(RimeApi api)
        {
            // A 0 from sync_user_data is a failure. join_maintenance_thread blocks until the
            // engine's background work finishes, so the sync directory is reported only after the
            // merge is done; Main's finally then calls finalize.
            if (Native.Fn<Native.BoolFn>(api.sync_user_data)() == 0)
                return Fail("同步用户资料失败");
            // 同步使用引擎自身的异步合并线程 / Sync through the engine's own asynchronous merge thread
            Native.Fn<Native.VoidFn>(api.join_maintenance_thread)();
            IntPtr dp = Marshal.AllocHGlobal(1024);
            string path;
            try
            {
                Native.Fn<Native.SyncDirFn>(api.get_user_data_sync_dir)(dp, (IntPtr)1024);
                path = Utf8.Read(dp);
            }
            finally { Marshal.FreeHGlobal(dp); }
            Ok("{\"synced\":true,\"syncDir\":" + Json.Str(path) + "}");
            return 0;
        }

        static int DoDeploy(RimeApi api)
        {
            // The return value of deploy is not inspected; the main config file is then deployed
            // through deploy_config_file, and deployed:true is printed once both calls return.
            Native.Fn<Native.BoolFn>(api.deploy)();
            // 部署主配置文件 / Deploy the main config file
            IntPtr named = Utf8.Alloc("calnoza.yaml");
            // deploy_config_file compares config_version in calnoza.yaml to decide whether the file
            // must be redeployed.
            IntPtr keyp = Utf8.Alloc("config_version");
            try { Native.Fn<Native.DeployConfigFn>(api.deploy_config_file)(named, keyp); }
            finally { Utf8.Free(named); Utf8.Free(keyp); }
            Ok("{\"deployed\":true}");
            return 0;
        }

        // ----- 激活输入法（TSF 用户级登记）/ activate the IME (TSF user-level registration) -----

        static readonly System.Guid TipClsid = new System.Guid("{8AB06CEE-AB0F-4520-B7F7-DE19B7E9A40B}");
        /// <summary>
        /// TipClsid identifies the text service and TipProfile its language profile; every TSF call
        /// and registry check below passes or compares this pair, always in the braced "B" form
        /// when written as text.
        /// </summary>
        static readonly System.Guid TipProfile = new System.Guid("{F6B3FF97-DB51-43F7-9629-D84A63D79D2C}");

        /// <summary>
        /// The member order must match the vtable of the COM interface with this IID, and adding,
        /// removing or reordering a member shifts every later slot. PreserveSig keeps each HRESULT
        /// as the int return value, which the callers compare with 0.
        /// </summary>
        [ComImport]
        [Guid("1f02b6c5-7842-4ee6-8a0b-9a24183a95ca")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface ITfProfiles
        {
            [PreserveSig] int Register(ref Guid clsid);
            [PreserveSig] int Unregister(ref Guid clsid);
            [PreserveSig] int AddLanguageProfile(ref Guid clsid, ushort langid, ref Guid profile,
                [MarshalAs(UnmanagedType.LPWStr)] string desc, uint cchDesc,
                [MarshalAs(UnmanagedType.LPWStr)] string iconFile, uint cchFile, uint iconIndex);
            [PreserveSig] int RemoveLanguageProfile(ref Guid clsid, ushort langid, ref Guid profile);
            [PreserveSig] int EnumInputProcessorInfo(out IntPtr enumerator);
            [PreserveSig] int GetDefaultLanguageProfile(ushort langid, ref Guid catid, out Guid clsid, out Guid profile);
            [PreserveSig] int SetDefaultLanguageProfile(ushort langid, ref Guid clsid, ref Guid profile);
            [PreserveSig] int ActivateLanguageProfile(ref Guid clsid, ushort langid, ref Guid profile);
            [PreserveSig] int GetActiveLanguageProfile(ref Guid clsid, out ushort langid, out Guid profile);
            [PreserveSig] int GetLanguageProfileDescription(ref Guid clsid, ushort langid, ref Guid profile, out IntPtr bstr);
            [PreserveSig] int GetCurrentLanguage(out ushort langid);
            [PreserveSig] int ChangeCurrentLanguage(ushort langid);
            [PreserveSig] int GetLanguageList(out IntPtr langids, out uint count);
            [PreserveSig] int EnumLanguageProfiles(ushort langid, out IntPtr enumerator);
            [PreserveSig] int EnableLanguageProfile(ref Guid clsid, ushort langid, ref Guid profile, [MarshalAs(UnmanagedType.Bool)] bool enable);
        }

        /// <summary>
        /// Only ActivateProfile is declared, which works because it occupies the first slot of that
        /// interface; any further member would have to follow in vtable order.
        /// </summary>
        [ComImport]
        [Guid("71c6e74c-0f28-11d8-a82a-00065b84435c")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface ITfProfileMgr
        {
            [PreserveSig] int ActivateProfile(uint profileType, ushort langid, ref Guid clsid, ref Guid profile, IntPtr hkl, uint flags);
        }

        /// <summary>
        /// The eleven methods from Activate through GetGlobalCompartment are the inherited base
        /// interface's slots and must come before ActivateEx and GetActiveFlags, which this
        /// extended interface adds.
        /// </summary>
        [ComImport]
        [Guid("3e90ade3-7594-4cb0-bb58-69628f5f458c")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface ITfThreadMgrEx
        {
            [PreserveSig] int Activate(out uint clientId);
            [PreserveSig] int Deactivate();
            [PreserveSig] int CreateDocumentMgr(out IntPtr doc);
            [PreserveSig] int EnumDocumentMgrs(out IntPtr enumerator);
            [PreserveSig] int GetFocus(out IntPtr doc);
            [PreserveSig] int SetFocus(IntPtr doc);
            [PreserveSig] int AssociateFocus(IntPtr hwnd, IntPtr newDoc, out IntPtr prevDoc);
            [PreserveSig] int IsThreadFocus([MarshalAs(UnmanagedType.Bool)] out bool focus);
            [PreserveSig] int GetFunctionProvider(ref Guid clsid, out IntPtr provider);
            [PreserveSig] int EnumFunctionProviders(out IntPtr enumerator);
            [PreserveSig] int GetGlobalCompartment(out IntPtr compartment);
            [PreserveSig] int ActivateEx(out uint clientId, uint flags);
            [PreserveSig] int GetActiveFlags(out uint flags);
        }

        /// <summary>
        /// Coclass whose instances are cast to ITfProfiles and to ITfProfileMgr; each new creates a
        /// separate COM object, which the callers release with ReleaseComObject.
        /// </summary>
        [ComImport, Guid("33C53A50-F456-4884-B049-85FD643ECFED")]
        class TfProfilesClass { }

        /// <summary>
        /// Coclass for the thread manager, cast to ITfThreadMgrEx in TsfProfile.
        /// </summary>
        [ComImport, Guid("529A9E6B-6587-4F23-AB9E-9C7D683E3C50")]
        class TfThreadMgrClass { }

        // 检查 IME 是否为当前语言的默认值且实际激活（系统托盘指示依赖后者）
        // Check whether the IME is the current language's default and actually active (the system tray indicator depends on the latter)
        static bool SystemActiveIsWeasel()
        {
            try
            {
                // Reads the per-user default for language 0x0804 under this category key; Default
                // and Profile must both equal this IME's pair. The comparison ignores case because
                // ToString("B") yields lowercase hex and the registry may hold uppercase. A
                // missing key or any read error counts as not active.
                using (var am = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\CTF\Assemblies\0x00000804\{34745C63-B2F0-4784-8B67-5E12C8701A31}"))
                {
                    if (am == null) return false;
                    string d = am.GetValue("Default") as string;
                    string p = am.GetValue("Profile") as string;
                    return string.Equals(d, TipClsid.ToString("B"), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(p, TipProfile.ToString("B"), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        static bool SortOrderHasWeasel()
        {
            try
            {
                // Scans each slot under the sort-order key and returns true as soon as one holds
                // this IME's CLSID; the Profile value isn't compared here.
                using (var so = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\CTF\SortOrder\AssemblyItem\0x00000804\{34745C63-B2F0-4784-8B67-5E12C8701A31}"))
                {
                    if (so == null) return false;
                    foreach (string sn in so.GetSubKeyNames())
                    {
                        using (var k = so.OpenSubKey(sn))
                        {
                            if (k != null && string.Equals(k.GetValue("CLSID") as string, TipClsid.ToString("B"), StringComparison.OrdinalIgnoreCase))
                                return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        // 激活与托盘可见性是两件事：CUAS 下可被激活但系统托盘为空白
        // Activation and tray visibility are two different things: it can be active but the system tray stays blank under CUAS.
        static bool ActiveAndListed()
        {
            // Both conditions must hold; TsfProfile uses this as its measure of active before and
            // after every activation step.
            return SystemActiveIsWeasel() && SortOrderHasWeasel();
        }

        // CLSID 未登记时运行 regsvr32（官方入口，等效 TSF 登记）
        // Run regsvr32 when the CLSID isn't registered (the official entry point, equivalent to TSF registration)
        static void EnsureRegistered(ref string trace)
        {
            try
            {
                // An existing InprocServer32 key under the CLSID counts as registered, and nothing
                // is run.
                using (var chk = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"CLSID\" + TipClsid.ToString("B") + @"\InprocServer32"))
                {
                    if (chk != null) return;
                }
                string sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
                string sys32 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SysWOW64");
                // Two candidates: the system folder and Windows\SysWOW64. Each one whose DLL
                // exists is registered, so when both copies are present regsvr32 runs twice.
                string[][] tries = new string[2][];
                tries[0] = new string[] { Path.Combine(sys, "regsvr32.exe"), Path.Combine(sys, "calnoza.dll") };
                tries[1] = new string[] { Path.Combine(sys32, "regsvr32.exe"), Path.Combine(sys32, "calnoza.dll") };
                foreach (var t in tries)
                {
                    if (!File.Exists(t[1])) continue;
                    // /s keeps regsvr32 silent; UseShellExecute false is needed for the child to
                    // receive the extra TEXTSERVICE_PROFILE=hans environment variable set next.
                    var psi = new System.Diagnostics.ProcessStartInfo(t[0], "/s \"" + t[1] + "\"");
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    psi.EnvironmentVariables["TEXTSERVICE_PROFILE"] = "hans";
                    try
                    {
                        using (var p = System.Diagnostics.Process.Start(psi))
                        {
                            // Waits up to 20 s; if regsvr32 is still running then, reading
                            // ExitCode throws, and the catch records regEx instead of an exit
                            // code.
                            p.WaitForExit(20000);
                            trace += "regsvr32=" + p.ExitCode + ";";
                        }
                    }
                    catch (Exception ex) { trace += "regEx=" + ex.Message + ";"; }
                }
            }
            catch (Exception ex) { trace += "regChkEx=" + ex.Message + ";"; }
        }

        // 清理任何旧 CalnoZa profile 残留项；必须先于本次注册删除，
        // 否则 ctfmon 会尝试加载已经废弃的 CLSID。
        // Remove stale CalnoZa profile items before this round's registration,
        // otherwise ctfmon tries to load a retired CLSID.
        const string LegacyClsid = "{A3F4CDED-B1E9-41EE-9CA6-7B4D0DE6CB0A}";

        static void CleanupLegacyEntries(ref string trace)
        {
            try
            {
                // Opened writable because entries may be deleted or rewritten; a missing
                // sort-order key means there is nothing to clean.
                using (var so = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\CTF\SortOrder\AssemblyItem\0x00000804\{34745C63-B2F0-4784-8B67-5E12C8701A31}", true))
                {
                    if (so == null) return;
                    string[] names = so.GetSubKeyNames();
                    // 已有指向当前 CalnoZa 的项就直接删旧项；否则改写其 CLSID 继承排序
                    // Delete the old entries if one already points to the current CalnoZa; otherwise rewrite its CLSID and inherit sort order
                    bool hasCurrent = false;
                    // The first pass only notes whether any slot already points at the current
                    // CLSID.
                    foreach (string n in names)
                    {
                        using (var k = so.OpenSubKey(n))
                        {
                            if (k != null && string.Equals(k.GetValue("CLSID") as string,
                                    TipClsid.ToString("B"), StringComparison.OrdinalIgnoreCase))
                                hasCurrent = true;
                        }
                    }
                    // With a current slot present, each legacy slot is deleted. Without one, the
                    // first legacy slot met is rewritten to the current CLSID and profile, keeping
                    // its place in the order, and hasCurrent flips so later legacy slots are
                    // deleted; two legacy slots and no current one leave the first rewritten and
                    // the second deleted.
                    foreach (string n in names)
                    {
                        bool isLegacy = false;
                        using (var k = so.OpenSubKey(n))
                        {
                            if (k != null) isLegacy = string.Equals(k.GetValue("CLSID") as string,
                                LegacyClsid, StringComparison.OrdinalIgnoreCase);
                        }
                        if (!isLegacy) continue;
                        if (hasCurrent)
                        {
                            so.DeleteSubKeyTree(n);
                            trace += "legacyDel=" + n + ";";
                        }
                        else
                        {
                            using (var k = so.OpenSubKey(n, true))
                            {
                                // Writes go through this separate writable handle; the read-only
                                // handle used for the check above is already closed.
                                k.SetValue("CLSID", TipClsid.ToString("B"));
                                k.SetValue("Profile", TipProfile.ToString("B"));
                            }
                            hasCurrent = true;
                            trace += "legacy=" + n + ";";
                        }
                    }
                }
            }
            catch (Exception ex) { trace += "legacyEx=" + ex.Message + ";"; }
        }

        // 最后的回退：直接写 HKCU CTF 排序项与默认项，再重启 ctfmon 使其生效
        // Last fallback: write the HKCU CTF sort-order and default entries, then restart ctfmon to apply them
        static bool ApplyCtfRegistry(ref string trace)
        {
            try
            {
                string sortPath = @"Software\Microsoft\CTF\SortOrder\AssemblyItem\0x00000804\{34745C63-B2F0-4784-8B67-5E12C8701A31}";
                // CreateSubKey opens the key or creates it. Slot names are parsed as hex to find
                // the highest one, and any slot already holding this CLSID is reused.
                using (var so = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(sortPath))
                {
                    string slot = null;
                    int maxSlot = -1;
                    foreach (string sn in so.GetSubKeyNames())
                    {
                        int idx;
                        if (int.TryParse(sn, System.Globalization.NumberStyles.HexNumber, null, out idx) && idx > maxSlot)
                            maxSlot = idx;
                        using (var k = so.OpenSubKey(sn))
                        {
                            if (k == null) continue;
                            if (string.Equals(k.GetValue("CLSID") as string, TipClsid.ToString("B"), StringComparison.OrdinalIgnoreCase))
                                slot = sn;
                        }
                    }
                    // Without an existing slot, a new one follows the highest: slots 00000000 and
                    // 00000001 give 00000002, and an empty key gives 00000000 because maxSlot
                    // starts at -1. Names that aren't hex are ignored when finding the maximum.
                    if (slot == null) slot = (maxSlot + 1).ToString("X8");
                    using (var item = so.CreateSubKey(slot))
                    {
                        item.SetValue("CLSID", TipClsid.ToString("B"));
                        item.SetValue("Profile", TipProfile.ToString("B"));
                        item.SetValue("KeyboardLayout", 0, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                    trace += "sort=" + slot + ";";
                }
                // The per-user default for language 0x0804 is written with the same pair that
                // SystemActiveIsWeasel compares against.
                using (var asm = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\CTF\Assemblies\0x00000804\{34745C63-B2F0-4784-8B67-5E12C8701A31}"))
                {
                    asm.SetValue("Default", TipClsid.ToString("B"));
                    asm.SetValue("Profile", TipProfile.ToString("B"));
                    asm.SetValue("KeyboardLayout", 0x08040804, Microsoft.Win32.RegistryValueKind.DWord);
                }
                trace += "asm;";
                try
                {
                    // ctfmon is force-killed and given up to 5 s to exit plus 500 ms, then started
                    // again through the shell from the system folder, with a 2 s pause before the
                    // re-check so it has time to read the new entries.
                    var kill = new System.Diagnostics.ProcessStartInfo("taskkill.exe", "/F /IM ctfmon.exe");
                    kill.UseShellExecute = false;
                    kill.CreateNoWindow = true;
                    using (var p = System.Diagnostics.Process.Start(kill))
                    {
                        p.WaitForExit(5000);
                    }
                }
                catch { }
                System.Threading.Thread.Sleep(500);
                var start = new System.Diagnostics.ProcessStartInfo(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "ctfmon.exe"));
                start.UseShellExecute = true;
                System.Diagnostics.Process.Start(start);
                System.Threading.Thread.Sleep(2000);
                trace += "ctfmon;";
                // The result is the same registry check as everywhere else, so true means both
                // entries are in place, not that the current session has switched.
                return ActiveAndListed();
            }
            catch (Exception ex)
            {
                trace += "regEx=" + ex.Message + ";";
                return false;
            }
        }

        // 在 HKCU 用户语言列表中登记本输入法（InputMethodOverride 与 zh-Hans-CN 项），不写 HKLM。
        // Register the IME in the HKCU user language list (InputMethodOverride and the zh-Hans-CN entry) without writing HKLM.
        static void RepairUserLanguageList(ref string trace)
        {
            try
            {
                // The entry text is language, colon, then both GUIDs in braced form, such as
                // 0804:{clsid}{profile}. InputMethodOverride is overwritten every time, while the
                // zh-Hans-CN value named by that text is added as DWORD 1 only when missing, and
                // list+ is traced only then.
                string listValue = "0804:" + TipClsid.ToString("B") + TipProfile.ToString("B");
                using (var profiles = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Control Panel\International\User Profile"))
                {
                    profiles.SetValue("InputMethodOverride", listValue);
                    using (var chs = profiles.CreateSubKey("zh-Hans-CN"))
                    {
                        if (chs.GetValue(listValue) == null)
                        {
                            chs.SetValue(listValue, 1, Microsoft.Win32.RegistryValueKind.DWord);
                            trace += "list+;";
                        }
                    }
                }
            }
            catch (Exception ex) { trace += "listEx=" + ex.Message + ";"; }
        }

        // 在当前会话直接汇报真实状态 / report actual state from the current session
        static int SessionProbe()
        {
            // GetKeyboardLayout(0) returns the layout handle of this thread. It is printed with at
            // least eight hex digits, so 0x08040804 prints as "0x08040804" and SessionOk can check
            // its leading four digits.
            long hklWeasel = Native.GetKeyboardLayout(0).ToInt64();
            string active = "";
            try
            {
                var profiles = (ITfProfiles)new TfProfilesClass();
                Guid c0 = TipClsid; ushort l0; Guid p0;
                // The CLSID is input only; this IME counts as active only when its active profile
                // comes back in p0. Otherwise tip stays empty.
                if (profiles.GetActiveLanguageProfile(ref c0, out l0, out p0) == 0 && p0 == TipProfile) active = c0.ToString("B");
                // Released before output; a COM exception skips this release and still prints hkl
                // with an empty tip.
                Marshal.ReleaseComObject(profiles);
            }
            catch { }
            Ok("{\"hkl\":\"0x" + hklWeasel.ToString("X8") + "\",\"tip\":" + Json.Str(active) + "}");
            return 0;
        }

        // 以子进程重跑只读探针（会话确实切换需要新进程来读取激活状态）
        // Re-run the read-only probe in a child process (a new process is needed to read the activation state after a real session switch)
        static string RunSelfProbe()
        {
            try
            {
                // Starts this same executable with session-probe and captures its stdout; a probe
                // that fails to start or throws returns null, which SessionOk treats as not
                // switched.
                var psi = new System.Diagnostics.ProcessStartInfo(
                    System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName, "session-probe");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.CreateNoWindow = true;
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    // Output is read to the end before WaitForExit so a full pipe buffer can't
                    // stall the child; the 3 s wait only bounds the exit after output has closed.
                    string o = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(3000);
                    return o;
                }
            }
            catch { return null; }
        }

        // 用 keybd_event 合成 Win+Space 热键来切换当前会话的输入法
        // Synthesize the Win+Space hotkey with keybd_event to switch the current session's input method.
        const byte VK_LWIN = 0x5B;
        const byte VK_SPACE = 0x20;
        const uint KEYEVENTF_KEYUP = 0x0002;
        static bool SessionOk(string probe)
        {
            // Plain text checks on the probe JSON: hkl must start with 0804, so "0x08040804"
            // passes and "0x04090409" fails, and the text must contain the braced CLSID, which
            // appears only when tip was filled. Both strings come from the same ToString("B"), so
            // the ordinal match is exact.
            return probe != null && probe.IndexOf("\"hkl\":\"0x0804", StringComparison.Ordinal) >= 0
                && probe.IndexOf(TipClsid.ToString("B"), StringComparison.Ordinal) >= 0;
        }

        // 最多按 4 次 Win+Space，每次之后用子进程探针确认会话是否已落在中文 CalnoZa 上。
        // Press Win+Space up to 4 times, checking with the child-process probe whether the session landed on the Chinese CalnoZa.
        static bool HealSessionByHotkey(ref string trace)
        {
            // The state is probed before each press, so a session that is already correct gets no
            // keystrokes. There are at most 4 presses and 5 probes, and each press adds ws0; to
            // ws3; to trace; success after one press gives ws0;sess=ok;.
            for (int i = 0; i < 4; i++)
            {
                if (SessionOk(RunSelfProbe()))
                {
                    trace += "sess=ok;";
                    return true;
                }
                // Left Win down, Space down, Space up, Win up; the 800 ms pause then lets the
                // switch settle before the next probe.
                Native.keybd_event(VK_LWIN, 0, 0, IntPtr.Zero);
                Native.keybd_event(VK_SPACE, 0, 0, IntPtr.Zero);
                Native.keybd_event(VK_SPACE, 0, KEYEVENTF_KEYUP, IntPtr.Zero);
                Native.keybd_event(VK_LWIN, 0, KEYEVENTF_KEYUP, IntPtr.Zero);
                System.Threading.Thread.Sleep(800);
                trace += "ws" + i + ";";
            }
            // After the fourth press one last probe decides, and sess=zh or sess=eng is traced
            // either way.
            bool swapped = SessionOk(RunSelfProbe());
            trace += "sess=" + (swapped ? "zh" : "eng") + ";";
            return swapped;
        }

        // 激活流程：
        //  1. 创建 TF_InputProcessorProfiles，并激活线程管理器
        //  2. 清理旧项、修复用户语言列表、切换到中文
        //  3. 按需登记 CLSID，EnableLanguageProfile，ActivateLanguageProfile / ActivateProfile
        //  4. SetDefaultLanguageProfile：托盘可见性依赖此项 / the system tray visibility depends on this
        //  5. 验证；未生效时依次回退：语言往返切换、广播中文键盘布局、直接写 CTF 注册表并重启 ctfmon
        //     verify; if not effective, fall back in turn: language round trip, broadcast the Chinese layout, write the CTF registry and restart ctfmon
        //  6. 用 Win+Space 热键校正当前会话 / correct the current session with the Win+Space hotkey
        static int TsfProfile(bool doActivate)
        {
            ITfProfiles profiles = null;
            ITfThreadMgrEx tm = null;
            string trace = "";
            try
            {
                // profiles serves every ITfProfiles call below and is released in finally; tm
                // stays activated for the whole method and is deactivated and released there too.
                profiles = (ITfProfiles)new TfProfilesClass();
                // 优先 ActivateEx（flags=0），失败再用 Activate / prefer ActivateEx (flags=0), then fall back to Activate.
                try
                {
                    tm = (ITfThreadMgrEx)new TfThreadMgrClass();
                    uint cid;
                    // hr is traced as eight hex digits; on failure tm is released at once and set
                    // to null, so finally skips Deactivate and activation carries on without a
                    // thread manager.
                    int hr = tm.ActivateEx(out cid, 0);
                    if (hr != 0) hr = tm.Activate(out cid);
                    trace += "tm=0x" + hr.ToString("X8") + ";";
                    if (hr != 0) { Marshal.ReleaseComObject(tm); tm = null; }
                }
                catch (Exception ex) { trace += "tmEx=" + ex.Message + ";"; tm = null; }

                // 当前真实状态：已是默认项且在排序列表中 / current real state: default and listed
                bool active = ActiveAndListed();
                // active starts as the registry state before any change; for active-profile it is
                // the only state measured, since everything that writes sits inside the doActivate
                // blocks.
                bool changed = false, defaulted = false, langSwitched = false;
                string via = "";

                if (doActivate)
                {
                    CleanupLegacyEntries(ref trace);      // 清理遗留 IME 项 / clean up stale IME entries
                    RepairUserLanguageList(ref trace);

                    // If the current language isn't 0x0804, a switch is requested now and traced
                    // as lang0=0x<old>->ok or ->fail.
                    ushort curLang;
                    if (profiles.GetCurrentLanguage(out curLang) == 0 && curLang != 0x0804)
                    {
                        langSwitched = profiles.ChangeCurrentLanguage(0x0804) == 0;
                        trace += "lang0=0x" + curLang.ToString("X4") + "->" + (langSwitched ? "ok" : "fail") + ";";
                    }
                }

                if (doActivate)
                {
                // Registration is attempted only when the IME isn't already active and listed, and
                // regsvr32 itself runs only if the CLSID has no InprocServer32 key.
                if (!active) EnsureRegistered(ref trace);
                Guid clsid0 = TipClsid, profile0 = TipProfile;
                // Enabling runs every time; its HRESULT is only traced and doesn't stop the flow.
                int hrE = profiles.EnableLanguageProfile(ref clsid0, 0x0804, ref profile0, true);
                trace += "enable=0x" + hrE.ToString("X8") + ";";
                // The language is checked again after enabling, and a second switch here
                // overwrites langSwitched with its own result.
                ushort lang0; int gl = profiles.GetCurrentLanguage(out lang0);
                trace += "curlang=0x" + gl.ToString("X8") + "/0x" + lang0.ToString("X4") + ";";
                if (gl == 0 && lang0 != 0x0804)
                {
                    int chl = profiles.ChangeCurrentLanguage(0x0804);
                    langSwitched = (chl == 0);
                    trace += "chlang=0x" + chl.ToString("X8") + ";";
                }
                // clsid0 and profile0 are reset because they are passed by ref and the previous
                // calls may have written to them.
                clsid0 = TipClsid; profile0 = TipProfile;
                int hr = profiles.ActivateLanguageProfile(ref clsid0, 0x0804, ref profile0);
                trace += "activate=0x" + hr.ToString("X8") + ";";
                if (hr == 0) via = "ActivateLanguageProfile";

                // 3) ITfProfileMgr::ActivateProfile(TF_PROFILETYPE_INPUTPROCESSOR = 1) 一次调用即可激活
                try
                {
                    var pmgr = (ITfProfileMgr)new TfProfilesClass();
                    try
                    {
                        Guid clsid2 = TipClsid, profile2 = TipProfile;
                        // Profile type 1 is an input processor, as the comment above says; flags 5
                        // enable the profile whatever the current language. Success here overrides a
                        // failed ActivateLanguageProfile.
                        int hr2 = pmgr.ActivateProfile(1, 0x0804, ref clsid2, ref profile2, IntPtr.Zero, 5);
                        trace += "mgr=0x" + hr2.ToString("X8") + ";";
                        if (hr2 == 0) { hr = 0; via = "ActivateProfile"; }
                    }
                    finally { Marshal.ReleaseComObject(pmgr); }
                }
                catch (Exception ex) { trace += "mgrEx=" + ex.Message + ";"; }

                // Only when ActivateLanguageProfile and ActivateProfile both fail does the method
                // stop with an error carrying the trace; otherwise changed becomes true even if
                // the registry check below still fails.
                if (hr != 0) return Fail("激活输入法失败 [" + trace + "]，请确认 CalnoZa 已注册");
                changed = true;

                // 4) 设为该语言的默认值：托盘可见性取决于此（缺默认值时激活态不等于系统激活或可见）
                // 4) Set as the language default: tray visibility depends on this (without a default, "active" doesn't mean system-active or visible)
                Guid clsid3 = TipClsid, profile3 = TipProfile;
                // defaulted records only whether this call succeeded; whether it took effect is
                // measured again with ActiveAndListed.
                int hr3 = profiles.SetDefaultLanguageProfile(0x0804, ref clsid3, ref profile3);
                defaulted = (hr3 == 0);
                trace += "default=0x" + hr3.ToString("X8") + ";";

                active = ActiveAndListed();

                // 5) 回退一：切到英文再切回中文 / fallback 1: switch to English and back to Chinese
                if (!active)
                {
                    // English (0x0409) and then Chinese (0x0804); both HRESULTs are traced, and
                    // active is re-checked.
                    int hrEn = profiles.ChangeCurrentLanguage(0x0409);
                    int hrZh = profiles.ChangeCurrentLanguage(0x0804);
                    trace += "cycle=0x" + hrEn.ToString("X8") + "/0x" + hrZh.ToString("X8") + ";";
                    active = ActiveAndListed();
                }

                // 回退二：加载中文键盘布局并向所有窗口广播 WM_INPUTLANGCHANGEREQUEST
                // fallback 2: load the Chinese keyboard layout and broadcast WM_INPUTLANGCHANGEREQUEST to all windows
                if (!active)
                {
                    // Loads the layout named "08040804", then sends WM_INPUTLANGCHANGEREQUEST
                    // (0x0050) to all top-level windows through HWND_BROADCAST (0xFFFF) with
                    // SMTO_ABORTIFHUNG (2) and a 1500 ms timeout per window, so a hung window
                    // can't block it. A zero handle skips the broadcast and leaves active false.
                    IntPtr hkl = Native.LoadKeyboardLayoutW("08040804", 0);
                    trace += "hkl=0x" + hkl.ToInt64().ToString("X") + ";";
                    if (hkl != IntPtr.Zero)
                    {
                        UIntPtr result;
                        Native.SendMessageTimeoutW((IntPtr)0xFFFF, 0x0050, IntPtr.Zero, hkl, 2, 1500, out result);
                        System.Threading.Thread.Sleep(600);
                        active = ActiveAndListed();
                        trace += "broadcast;";
                    }
                }

                // 回退三：直接写 CTF 注册表并重启 ctfmon / fallback 3: write the CTF registry directly and restart ctfmon
                if (!active)
                    active = ApplyCtfRegistry(ref trace);

                // 6) 用热键校正当前会话 / correct the current session with the hotkey
                if (HealSessionByHotkey(ref trace)) active = true;
                }

                // The final active profile is queried in both modes; langid and profile in the
                // output fall back to 0000 and an empty string when this query fails.
                Guid chkC = TipClsid; ushort chkL; Guid chkP;
                int finalHr = profiles.GetActiveLanguageProfile(ref chkC, out chkL, out chkP);
                // active is the last measured state, activated whether an activation call
                // succeeded, defaulted whether SetDefaultLanguageProfile succeeded, via the last
                // call that succeeded (ActivateProfile wins when both do), and trace the step log.
                Ok("{\"active\":" + (active ? "true" : "false")
                    + ",\"activated\":" + (changed ? "true" : "false")
                    + ",\"defaulted\":" + (defaulted ? "true" : "false")
                    + ",\"langSwitched\":" + (langSwitched ? "true" : "false")
                    + ",\"via\":" + Json.Str(via)
                    + ",\"trace\":" + Json.Str(trace)
                    + ",\"langid\":\"0x" + (finalHr == 0 ? chkL.ToString("X4") : "0000") + "\""
                    + ",\"profile\":" + Json.Str(finalHr == 0 ? chkP.ToString("B") : "") + "}");
                // activate 不得伪装成功：返回 0 的路径必须真的跨越了托盘激活态。
                // doActivate must not claim success: a return-0 path must really cross the tray activation state.
                return active || !doActivate ? 0 : 1;
            }
            catch (Exception ex)
            {
                // A COM exception anywhere, such as a failure to create the profiles object,
                // returns the error with the trace gathered so far.
                return Fail("TSF 接口调用失败 [" + trace + "]: " + ex.Message);
            }
            finally
            {
                // Deactivate comes before release because the thread manager was activated on this
                // thread; both steps ignore errors so that profiles is still released afterwards.
                if (tm != null)
                {
                    try { tm.Deactivate(); } catch { }
                    try { Marshal.ReleaseComObject(tm); } catch { }
                }
                if (profiles != null)
                {
                    try { Marshal.ReleaseComObject(profiles); } catch { }
                }
            }
        }
    }
}
