/*
 * Runs CalnoZaBridge.exe as its own process through Install.Run, and checks its exit code and the
 * JSON it prints on standard output. The tests cover deploy, typing, the active schema, the
 * dictionary commands, sync, status, retiring the web center and bad arguments. In these tests
 * success exits 0, and a failure exits 1 with an {"error":...} object on output.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace CalnoZa.Tests
{
    public class BridgeTests
    {
        static Result Bridge(params string[] args)
        {
            return Install.Run("CalnoZaBridge.exe", args);
        }

        [Fact]
        public void DeployBuildsTheUserData()
        {
            // Deploy prints only {"deployed":true} and leaves compiled schema and config files
            // under build/.
            var r = Install.Deploy();
            Assert.Equal("{\"deployed\":true}", r.Out);
            Assert.True(File.Exists(Path.Combine(Install.UserDir, "build", "luna_pinyin.prism.bin")));
            Assert.True(File.Exists(Path.Combine(Install.UserDir, "build", "calnoza.yaml")));
        }

        [Fact]
        public void TypeShowsCandidatesAndCommits()
        {
            Install.Deployed();
            // With --commit the output holds the candidate list and, in "commit", the text the
            // first candidate would enter.
            var r = Bridge("type", "nihao", "luna_pinyin", "--commit");
            Assert.Equal(0, r.Code);
            var o = r.Obj();
            Assert.Equal("luna_pinyin", o["schema"]);
            Assert.Contains(((ArrayList)o["candidates"]).ToArray(), c => (string)((IDictionary)c)["text"] == "你好");
            Assert.Equal("你好", o["commit"]);
        }

        [Fact]
        public void ActiveSchemaIsTheFirstDeployedOne()
        {
            Install.Deployed();
            var r = Bridge("active-schema");
            Assert.Equal(0, r.Code);
            Assert.Equal("luna_pinyin", r.Obj()["schema"]);
        }

        [Fact]
        public void DictListBackupExportImportRestore()
        {
            Install.Commit("nihao");
            Assert.Contains("\"luna_pinyin\"", Bridge("dict-list").Out);

            // The snapshot is created inside UserDir/sync, which is where dict-restore later reads
            // it from.
            var backup = Bridge("dict-backup", "luna_pinyin");
            Assert.Equal(0, backup.Code);
            string snapshot = (string)backup.Obj()["path"];
            Assert.StartsWith(Path.Combine(Install.UserDir, "sync"), snapshot);
            Assert.True(File.Exists(snapshot));

            // The space in the path checks that it reaches the bridge as one argument.
            string export = Install.Temp("export with space.txt");
            var ex = Bridge("dict-export", "luna_pinyin", export);
            Assert.Equal(0, ex.Code);
            Assert.Contains("你好", File.ReadAllText(export));

            string import = Install.Temp("import.txt");
            File.WriteAllText(import, "測試\tce shi\t5\n");
            var im = Bridge("dict-import", "luna_pinyin", import);
            Assert.Equal("{\"count\":1}", im.Out);
            Bridge("dict-export", "luna_pinyin", export);
            Assert.Contains("測試", File.ReadAllText(export));

            var rs = Bridge("dict-restore", snapshot);
            Assert.Equal("{\"restored\":true}", rs.Out);
            // Restoring from a file that does not exist fails with exit 1.
            Assert.Equal(1, Bridge("dict-restore", Install.Temp("missing.txt")).Code);
        }

        [Fact]
        public void DictReplaceRefusesMalformedAndMovesTheOldDbAside()
        {
            Install.Commit("nihao");
            string db = Path.Combine(Install.UserDir, "luna_pinyin.userdb");
            // Existing bak-* folders are counted first, so the check does not depend on earlier
            // runs. A malformed file must not add another one.
            int asides = Directory.GetDirectories(Install.UserDir, "luna_pinyin.userdb.bak-*").Length;
            string bad = Install.Temp("bad.txt");
            File.WriteAllText(bad, "只有词条没有编码\n");
            var r = Bridge("dict-replace", "luna_pinyin", bad);
            Assert.Equal(1, r.Code);
            Assert.Contains("格式异常", r.Out);
            Assert.Equal(asides, Directory.GetDirectories(Install.UserDir, "luna_pinyin.userdb.bak-*").Length);

            string good = Install.Temp("good.txt");
            // The comment is skipped and 世界 has no weight but is still accepted, so both count and
            // expected are 2. The old database is moved aside and a new one made.
            File.WriteAllText(good, "# 注释\n你好\tni hao\t9\n世界\tshi jie\n");
            r = Bridge("dict-replace", "luna_pinyin", good);
            Assert.Equal(0, r.Code);
            var o = r.Obj();
            Assert.Equal(2, o["count"]);
            Assert.Equal(2, o["expected"]);
            Assert.True(Directory.Exists((string)o["aside"]));
            Assert.True(Directory.Exists(db));
            // A dictionary name with "../" is refused.
            Assert.Equal(1, Bridge("dict-replace", "../x", good).Code);
        }

        [Fact]
        public void SyncReportsTheSyncDir()
        {
            Install.Deployed();
            var r = Bridge("sync");
            Assert.Equal(0, r.Code);
            var o = r.Obj();
            Assert.Equal(true, o["synced"]);
            Assert.True(Directory.Exists((string)o["syncDir"]));
        }

        [Fact]
        public void StatusWithNothingListening()
        {
            var o = Bridge("status").Obj();
            Assert.Equal(false, o["serverRunning"]);
            Assert.Equal(Install.UserDir, o["userDir"]);
            // installDir may end in "/", so it is trimmed before the compare.
            Assert.Equal(Install.Out, ((string)o["installDir"]).TrimEnd('/'));
        }

        [Fact]
        public void RetireWebSparesAProcessThatIsNotPowershell()
        {
            Directory.CreateDirectory(Install.UserDir);
            // A harmless sleep process stands as the recorded center pid. retire-web must remove
            // center.json but leave this process running, and the test kills it afterwards.
            using (var sleeper = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            {
                string center = Path.Combine(Install.UserDir, "center.json");
                File.WriteAllText(center, "{\"pid\":" + sleeper.Id + ",\"port\":1}");
                var r = Bridge("retire-web");
                Assert.Equal("{\"retired\":true}", r.Out);
                Assert.False(File.Exists(center));
                Assert.False(sleeper.HasExited);
                sleeper.Kill();
            }
        }

        [Fact]
        public void ErrorPaths()
        {
            // No arguments, an unknown subcommand, a bad toggle value and missing arguments all
            // exit 1 with an error object.
            foreach (var args in new[] {
                new string[0], new[] { "frobnicate" }, new[] { "toggle", "x" }, new[] { "dict-backup" },
                new[] { "dict-export", "luna_pinyin" } })
            {
                var r = Bridge(args);
                Assert.Equal(1, r.Code);
                Assert.StartsWith("{\"error\":", r.Out);
            }
            Assert.Contains("未知子命令", Bridge("frobnicate").Out);
        }
    }
}
