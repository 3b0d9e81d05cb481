using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace CalnoZa.Tests
{
    /// <summary>The account and update stand-in on a free loopback port, named to Backend before its
    /// static constructor reads the settings.</summary>
    public sealed class CloudFixture : IDisposable
    {
        public const string Account = "13800000000";
        public const string Password = "secret-pass";
        public static readonly string Installer = Install.Temp("calnoza-1.2.0-installer.exe");
        /// <summary>
        /// Filled from Random(5), so the content is the same on each run; its length of 100000 is
        /// what the update tests expect as the file size and the final download progress.
        /// </summary>
        public static readonly byte[] InstallerBytes = new byte[100000];
        readonly Process proc;

        public CloudFixture()
        {
            new Random(5).NextBytes(InstallerBytes);
            File.WriteAllBytes(Installer, InstallerBytes);
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // The account block gives the user id and nickname that the login tests read back, and
            // the release block gives the version and installer that CheckUpdate reports.
            proc = Install.Start("CalnoZaCloud.exe", port.ToString(), "--account", Account, Password, "u-1001", "小明",
                "--release", "1.2.0", Installer, "false", "true", "2025-01-02", "<p>修复若干问题</p>");
            Assert.StartsWith("listening", proc.StandardOutput.ReadLine());
            // Draining both redirected streams in the background keeps the child from stalling
            // once a pipe buffer fills.
            proc.StandardOutput.ReadToEndAsync();
            proc.StandardError.ReadToEndAsync();
            Environment.SetEnvironmentVariable("IME_MEMBER_BASE", "http://127.0.0.1:" + port);
            // The member base is the bare root, while the API base sits under /ime on the same
            // port.
            Environment.SetEnvironmentVariable("IME_API_BASE", "http://127.0.0.1:" + port + "/ime");
        }

        public void Dispose()
        {
            proc.Kill();
            proc.Dispose();
        }
    }

    public class BackendTests : IClassFixture<CloudFixture>
    {
        /// <summary>
        /// Joins the parts under the user directory, so UserFile("auth", "token.bin") gives
        /// UserDir/auth/token.bin.
        /// </summary>
        static string UserFile(params string[] parts)
        {
            return Path.Combine(Install.UserDir, Path.Combine(parts));
        }

        /// <summary>
        /// Writing update-prefs.json directly lets a test set last_check_ts to 0, which makes an
        /// automatic check due.
        /// </summary>
        static void Prefs(string json)
        {
            Directory.CreateDirectory(Install.UserDir);
            File.WriteAllText(UserFile("update-prefs.json"), json);
        }

        static Dictionary<string, object> LoginRemembered()
        {
            return Backend.Login(CloudFixture.Account, CloudFixture.Password, true, true);
        }

        /// <summary>
        /// Starts from the saved settings so that fields a test leaves untouched stay valid. The
        /// first schema in the list is the one the tests later see as selected or active.
        /// </summary>
        static Dictionary<string, object> Settings(int pageSize, params string[] schemas)
        {
            var s = Backend.GetInputSettings();
            s["schemaList"] = new List<object>(schemas);
            s["pageSize"] = pageSize;
            return s;
        }

        // ---------- Account (C2, C4) ----------

        [Fact]
        public void LoginWithRemember()
        {
            var st = LoginRemembered();
            Assert.Equal(true, st["logged_in"]);
            Assert.Equal("u-1001", st["uh"]);
            Assert.Equal("小明", st["nickname"]);
            Assert.Contains("企业授权服务暂不可用", (string)st["notice"]);
            // A remembered login leaves no session.json; its secrets are under auth/.
            Assert.False(File.Exists(UserFile("session.json")));
            Assert.Equal(true, st["saved_account"]);
            foreach (var f in new[] { "token.bin", "creds.bin" })
            {
                // The raw bytes of each file must contain neither the password nor the word
                // "access" in plain text.
                string raw = Encoding.UTF8.GetString(File.ReadAllBytes(UserFile("auth", f)));
                Assert.DoesNotContain(CloudFixture.Password, raw);
                Assert.DoesNotContain("access", raw);
            }
        }

        [Fact]
        public void AutoLoginRefreshesTheSavedSession()
        {
            LoginRemembered();
            var st = Backend.AutoLogin();
            Assert.Equal(true, st["logged_in"]);
            Assert.Equal("小明", st["nickname"]);
        }

        [Fact]
        public void SetAutoLoginShowsInStatus()
        {
            LoginRemembered();
            // SetAutoLogin returns the status, whose auto_login follows each change.
            Assert.Equal(false, Backend.SetAutoLogin(false)["auto_login"]);
            Assert.Equal(true, Backend.SetAutoLogin(true)["auto_login"]);
        }

        [Fact]
        public void LogoutRemovesStoredSecrets()
        {
            LoginRemembered();
            var st = Backend.Logout();
            Assert.Equal(false, st["logged_in"]);
            Assert.Equal(false, st["saved_account"]);
            Assert.False(File.Exists(UserFile("auth", "token.bin")));
            Assert.False(File.Exists(UserFile("auth", "creds.bin")));
        }

        [Fact]
        public void AccountRules()
        {
            // A wrong password surfaces as an exception carrying the service's message, unchanged.
            Assert.Equal("账号或密码错误", Assert.Throws<Exception>(() => Backend.Login(CloudFixture.Account, "wrong", true, true)).Message);
            // A 200 answer that is not the service's envelope is an error, not a crash.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            string page = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/";
            l.Stop();
            // HttpListener prefixes must end in "/", which the page address does.
            var h = new HttpListener();
            h.Prefixes.Add(page);
            h.Start();
            // Only one BeginGetContext is posted, so this listener answers a single request, with
            // status 200 and a body that is not JSON.
            h.BeginGetContext(ar =>
            {
                var c = h.EndGetContext(ar);
                byte[] b = Encoding.UTF8.GetBytes("<html>");
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }, null);
            string member = Backend.MemberBase;
            Backend.MemberBase = page;
            try { Assert.Equal("HTTP 200: <html>", Assert.Throws<Exception>(() => LoginRemembered()).Message); }
            finally { Backend.MemberBase = member; h.Close(); }
            // The refresh token saved before a swap is dead at the service.
            LoginRemembered();
            // The saved token is kept before AutoLogin replaces it and is then written back, so
            // the second AutoLogin presents a token the service no longer accepts.
            byte[] stale = File.ReadAllBytes(UserFile("auth", "token.bin"));
            Backend.AutoLogin();
            File.WriteAllBytes(UserFile("auth", "token.bin"), stale);
            Assert.Contains("保存的凭据已清除", Assert.Throws<Exception>(() => Backend.AutoLogin()).Message);
            // The failed refresh also deletes creds.bin and clears saved_account; with nothing
            // saved, turning auto-login on throws.
            Assert.False(File.Exists(UserFile("auth", "creds.bin")));
            Assert.Equal(false, Backend.GetStatus("")["saved_account"]);
            Assert.Throws<Exception>(() => Backend.SetAutoLogin(true));
        }

        [Fact]
        public void EnterpriseFeaturesStayBehindTheLicence()
        {
            var st = LoginRemembered();
            Assert.Equal(false, st["enterprise_allowed"]);
            var refused = new Action[] { () => Backend.UploadStats(), () => Backend.SyncConfig(), () => Backend.SyncDict() };
            foreach (var a in refused)
                Assert.StartsWith("企业功能暂停", Assert.Throws<Exception>(a).Message);
        }

        // ---------- Input settings (C5, T1) ----------

        [Fact]
        public void SaveInputSettingsWithoutDeploy()
        {
            var s = Settings(7, "stroke", "luna_pinyin");
            s["theme"] = "dark";
            s["shiftBehavior"] = "commit_text";
            s["horizontal"] = true;
            Backend.SaveInputSettings(s, false);
            string def = File.ReadAllText(UserFile("default.custom.yaml"));
            // The two-space indent shows schema_list nested inside the patch block, one "-
            // schema:" line per entry in list order.
            Assert.Contains("  schema_list:\n    - schema: stroke\n    - schema: luna_pinyin\n", def);
            Assert.Contains("\"menu/page_size\": 7", def);
            // A single shiftBehavior value is written to both the left and the right Shift keys.
            Assert.Contains("\"ascii_composer/switch_key/Shift_L\": \"commit_text\"", def);
            Assert.Contains("\"ascii_composer/switch_key/Shift_R\": \"commit_text\"", def);
            // The horizontal style goes to calnoza.custom.yaml, not to default.custom.yaml.
            Assert.Contains("\"style/horizontal\": true", File.ReadAllText(UserFile("calnoza.custom.yaml")));
            Assert.Equal("stroke", Backend.PreviouslySelectedSchema());
            var got = Backend.GetInputSettings();
            Assert.Equal(new object[] { "stroke", "luna_pinyin" }, ((IEnumerable)got["schemaList"]).Cast<object>());
            Assert.Equal("dark", got["theme"]);
            Assert.Equal(7, got["pageSize"]);

            // A second save replaces the values in place.
            s = Settings(5, "luna_pinyin", "luna_pinyin_simp");
            s["shiftBehavior"] = "commit_code";
            Backend.SaveInputSettings(s, false);
            string again = File.ReadAllText(UserFile("default.custom.yaml"));
            // An unchanged line count, a single page_size key and no trace of "stroke" show the
            // keys were rewritten in place rather than appended.
            Assert.Equal(def.Split('\n').Length, again.Split('\n').Length);
            Assert.Single(Regex.Matches(again, "menu/page_size"));
            Assert.DoesNotContain("stroke", again);
            Assert.Contains("\"menu/page_size\": 5", again);
            Assert.Equal("luna_pinyin", Backend.PreviouslySelectedSchema());
        }

        [Fact]
        public void SaveInputSettingsRules()
        {
            // Each change spoils one field of a valid Settings(5, "luna_pinyin"): page size 0, an
            // unknown theme, an unknown shift behaviour and an empty schema list.
            var bad = new Action<Dictionary<string, object>>[] {
                s => s["pageSize"] = 0, s => s["theme"] = "neon", s => s["shiftBehavior"] = "jump",
                s => s["schemaList"] = new List<object>() };
            foreach (var change in bad)
            {
                var s = Settings(5, "luna_pinyin");
                change(s);
                Assert.Throws<Exception>(() => Backend.SaveInputSettings(s, false));
            }
            // A default.custom.yaml the center did not write is left alone.
            string path = UserFile("default.custom.yaml");
            // The current file is saved here and put back in the finally, so the hand-written file
            // does not leak into other tests.
            string kept = File.Exists(path) ? File.ReadAllText(path) : null;
            try
            {
                File.WriteAllText(path, "schema_list:\n  - schema: luna_pinyin\n");
                // A file with no patch block is refused, and the assert that follows shows it is
                // left byte for byte as it was.
                Assert.Contains("缺少 patch 段", Assert.Throws<Exception>(() => Backend.SaveInputSettings(Settings(5, "luna_pinyin"), false)).Message);
                Assert.Equal("schema_list:\n  - schema: luna_pinyin\n", File.ReadAllText(path));
            }
            finally
            {
                if (kept != null) File.WriteAllText(path, kept); else File.Delete(path);
            }
        }

        [Fact]
        public void SaveWithDeployThenTraySwitchesSchema()
        {
            // Saving with deploy set makes the first listed schema the active one.
            Backend.SaveInputSettings(Settings(5, "luna_pinyin_simp", "luna_pinyin"), true);
            Assert.Equal("luna_pinyin_simp", Backend.ActiveSchema());
            // The tray's switch moves the schema to the front and deploys.
            Backend.SwitchSchema("luna_pinyin");
            Assert.Equal("luna_pinyin", Backend.ActiveSchema());
            Assert.Equal(new object[] { "luna_pinyin", "luna_pinyin_simp" }, ((IEnumerable)Backend.GetInputSettings()["schemaList"]).Cast<object>());
        }

        // ---------- Dictionaries (C6) ----------

        [Fact]
        public void DictListBackupAndSnapshots()
        {
            // After Install.Commit("nihao"), luna_pinyin holds 你好, as the export and editor tests
            // check.
            Install.Commit("nihao");
            var dict = Backend.DictList().Single(d => (string)d["name"] == "luna_pinyin");
            Assert.True((long)dict["bytes"] > 0);
            // The backup returns the snapshot path, which DictSnapshots then lists under the
            // dictionary's name.
            string file = (string)((Dictionary<string, object>)Backend.DictBackup("luna_pinyin"))["path"];
            Assert.Contains(Backend.DictSnapshots(), s => (string)s["file"] == file && (string)s["name"] == "luna_pinyin");
        }

        [Fact]
        public void DictRestoreAndDeleteSnapshot()
        {
            Install.Commit("nihao");
            string file = (string)((Dictionary<string, object>)Backend.DictBackup("luna_pinyin"))["path"];
            Assert.Equal(true, ((Dictionary<string, object>)Backend.DictRestore(file))["restored"]);
            Backend.DictDeleteSnapshot(file);
            Assert.DoesNotContain(Backend.DictSnapshots(), s => (string)s["file"] == file);
        }

        [Fact]
        public void DictExportAndImport()
        {
            Install.Commit("nihao");
            // The space in the file name checks that such paths work.
            string export = Install.Temp("backend export.txt");
            Backend.DictExport("luna_pinyin", export);
            Assert.Contains("你好", File.ReadAllText(export));
            string import = Install.Temp("backend import.txt");
            // An import line is word, tab, code, tab, weight; this single line counts as 1.
            File.WriteAllText(import, "導入\tdao ru\t2\n");
            Assert.Equal(1, ((Dictionary<string, object>)Backend.DictImport("luna_pinyin", import))["count"]);
            Assert.Contains(Backend.DictEntries("luna_pinyin"), e => e.Word == "導入");
        }

        [Fact]
        public void DictEditorLoadsAndSaves()
        {
            Install.Commit("nihao");
            var entries = Backend.DictEntries("luna_pinyin");
            Assert.Contains(entries, e => e.Word == "你好");
            entries.Add(new DictEntry { Word = "編輯", Code = "bian ji", Weight = 3 });
            // The full list read from DictEntries is passed back with one entry added, so the old
            // and the new words are both expected afterwards.
            Backend.DictReplaceEntries("luna_pinyin", entries);
            var saved = Backend.DictEntries("luna_pinyin");
            Assert.Contains(saved, e => e.Word == "編輯" && e.Code == "bian ji");
            Assert.Contains(saved, e => e.Word == "你好");
        }

        [Fact]
        public void SyncUserData()
        {
            Install.Deployed();
            var r = (Dictionary<string, object>)Backend.SyncUserData();
            Assert.Equal(true, r["synced"]);
            Assert.StartsWith(UserFile("sync"), (string)r["syncDir"]);
        }

        [Fact]
        public void DictRules()
        {
            string empty = Install.Temp("empty.txt");
            File.WriteAllText(empty, "");
            Assert.Equal("导入文件为空", Assert.Throws<Exception>(() => Backend.DictImport("luna_pinyin", empty)).Message);
            string outside = Install.Temp("outside.userdb.txt");
            File.WriteAllText(outside, "x");
            // A snapshot path outside the sync directory is refused, and the file is not deleted.
            Assert.Equal("快照路径不在同步目录内", Assert.Throws<Exception>(() => Backend.DictDeleteSnapshot(outside)).Message);
            Assert.True(File.Exists(outside));

            // The comment line is skipped and the two 你好 lines become one with weight 7. 世界's
            // weight 0 becomes 1 and 大's 5000000 becomes 999999; first-seen order is kept.
            var list = Backend.ParseDictEntries("# c\n你好\tni hao\t5\n世界\tshi jie\t0\n你好\tni hao\t7\n大\tda\t5000000\n");
            Assert.Equal(new[] { "你好:7", "世界:1", "大:999999" }, list.Select(e => e.Word + ":" + e.Weight));
            Assert.Contains("第 2 行", Assert.Throws<Exception>(() => Backend.ParseDictEntries("好\thao\n没有制表符\n")).Message);
        }

        // ---------- Updates (C7) ----------

        static string Hex(HashAlgorithm h, byte[] b)
        {
            // Lowercase two-digit hex of the digest, in the form the service's hash fields are
            // compared against.
            return string.Concat(h.ComputeHash(b).Select(x => x.ToString("x2")));
        }

        [Fact]
        public void CheckUpdate()
        {
            var info = Backend.CheckUpdate();
            Assert.Equal(true, info["hasUpdate"]);
            Assert.Equal("1.2.0", info["version"]);
            Assert.Equal("calnoza-1.2.0-installer.exe", info["fileName"]);
            Assert.Equal((long)CloudFixture.InstallerBytes.Length, info["fileSize"]);
            Assert.Equal(Hex(SHA256.Create(), CloudFixture.InstallerBytes), info["hashSha256"]);
            Assert.Equal(Hex(MD5.Create(), CloudFixture.InstallerBytes), info["hashMd5"]);
            Assert.Equal(true, info["silentUpdate"]);
            // last_check_ts is in Unix seconds and must fall within a minute of now, showing that
            // CheckUpdate records when it ran.
            Assert.NotEqual("", info["artifactId"]);
            long ts = (long)Backend.GetUpdatePrefs()["last_check_ts"];
            Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts, 0, 60);
        }

        [Fact]
        public void MaybeAutoCheck()
        {
            // auto_check on and a last check at 0 make a check due, so MaybeAutoCheck returns the
            // update info.
            Prefs("{\"auto_check\":true,\"last_check_ts\":0}");
            Assert.Equal("1.2.0", Backend.MaybeAutoCheck()["version"]);
        }

        [Fact]
        public void UpdatePrefRules()
        {
            // Within 24 hours of the last check, or with auto-check off, nothing is asked.
            Backend.CheckUpdate();
            Assert.Null(Backend.MaybeAutoCheck());
            Prefs("{\"auto_check\":false,\"last_check_ts\":0}");
            // With auto-check off nothing is fetched, and last_check_ts stays at 0.
            Assert.Null(Backend.MaybeAutoCheck());
            Assert.Equal(0L, Backend.GetUpdatePrefs()["last_check_ts"]);
            // The skipped version survives a toggle and a check.
            Backend.SetUpdatePrefs(true, "1.2.0");
            Backend.CheckUpdate();
            Assert.Equal("1.2.0", Backend.GetUpdatePrefs()["skipped_version"]);
            Assert.Equal(true, Backend.GetUpdatePrefs()["auto_check"]);
        }

        /// <summary>
        /// Events from the callback go into a BlockingCollection and are taken in order, each with
        /// a 60-second limit. Taking stops at the first stage other than "download", and that final
        /// event is included in the list returned.
        /// </summary>
        static List<string[]> RunUpdate()
        {
            var events = new BlockingCollection<string[]>();
            Backend.StartUpdate((stage, done, total, msg) => events.Add(new[] { stage, done.ToString(), total.ToString(), msg }));
            var seen = new List<string[]>();
            string[] e;
            do
            {
                Assert.True(events.TryTake(out e, 60000));
                seen.Add(e);
            } while (e[0] == "download");
            return seen;
        }

        [Fact]
        public void StartUpdateDownloadsAndVerifies()
        {
            var seen = RunUpdate();
            var last = seen[seen.Count - 1];
            string size = CloudFixture.InstallerBytes.Length.ToString();
            // At least one download event must report done equal to total, both the full installer
            // size.
            Assert.Contains(seen, e => e[0] == "download" && e[1] == size && e[2] == size);
            // The verified installer is kept; starting it elevated ("runas") needs Windows, so here
            // the start fails and the job ends as a refused elevation.
            Assert.Equal(new[] { "error", "0", "0", "安装已取消（未通过管理员授权）" }, last);
            Assert.Equal(CloudFixture.InstallerBytes, File.ReadAllBytes(UserFile("updates", "calnoza-1.2.0-installer.exe")));
        }

        [Fact]
        public void StartUpdateRefusesAFileThatDoesNotMatchItsHashes()
        {
            string dir = UserFile("updates");
            // The updates folder is emptied first, so the closing check sees only what this run
            // leaves there.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            // The service published the hashes of the original file; it now serves other bytes.
            File.WriteAllBytes(CloudFixture.Installer, new byte[CloudFixture.InstallerBytes.Length]);
            try
            {
                var last = RunUpdate().Last();
                Assert.Equal("error", last[0]);
                Assert.StartsWith("SHA256 校验失败", last[3]);
                // The failed file is not kept. The finally restores the served bytes so other
                // update tests download the real installer.
                Assert.Empty(Directory.GetFiles(dir));
            }
            finally { File.WriteAllBytes(CloudFixture.Installer, CloudFixture.InstallerBytes); }
        }

        // ---------- Links (C4, C8) ----------

        [Fact]
        public void OpenUrlRefusesOtherHosts()
        {
            // One URL names another host, one puts an allowed-looking name before "@" with another
            // host after it, and one is plain http; each is refused with the same message.
            foreach (var url in new[] { "https://evil.example/", "https://member.jalrotor.com@evil.example/", "http://jalrotor.com/" })
                Assert.Equal("链接不在允许范围内", Assert.Throws<Exception>(() => Backend.OpenUrl(url)).Message);
        }
    }
}
