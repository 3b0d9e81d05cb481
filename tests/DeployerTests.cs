/*
 * Runs CalnoZaDeployer.exe under mono through Install.Run and checks its exit codes and output for
 * /dict, /install, unknown requests and the no-argument and /sync cases, and checks
 * CalnoZaBridge.exe against a running CalnoZaServer.exe. Dictionary tests first call
 * Install.Commit, which deploys once and commits "nihao" so luna_pinyin's user dictionary has an
 * entry. All tests share one user dir, so state left by one test is visible to the next.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace CalnoZa.Tests
{
    public class DeployerTests
    {
        /// <summary>
        /// Install.Run resolves the exe under Install.Out and quotes every argument, escaping
        /// backslashes and quotes.
        /// </summary>
        static Result Deployer(params string[] args)
        {
            return Install.Run("CalnoZaDeployer.exe", args);
        }

        [Fact]
        public void DictListReachesTheCallersOutput()
        {
            Install.Commit("nihao");
            var r = Deployer("/dict", "list");
            Assert.Equal(0, r.Code);
            Assert.Contains("\"luna_pinyin\"", r.Out);
        }

        [Fact]
        public void DictSubcommandsHandTheirArgumentsToTheBridge()
        {
            Install.Commit("nihao");
            var backup = Deployer("/dict", "backup", "luna_pinyin");
            Assert.Equal(0, backup.Code);
            // The space in the name checks that a path with spaces reaches the bridge as one
            // argument.
            string file = Install.Temp("deployer export.txt");
            Assert.Equal(0, Deployer("/dict", "export", "luna_pinyin", file).Code);
            Assert.Contains("你好", File.ReadAllText(file));
            Assert.Equal(0, Deployer("/dict", "import", "luna_pinyin", file).Code);
            // Restore takes the "path" field from backup's JSON output, so backup must run and
            // succeed first.
            Assert.Equal(0, Deployer("/dict", "restore", (string)backup.Obj()["path"]).Code);
            // The bridge's own exit code comes back: a missing argument fails there.
            var r = Deployer("/dict", "backup");
            Assert.Equal(1, r.Code);
            Assert.Contains("dict-backup", r.Out);
        }

        [Fact]
        public void UnknownDictSubcommand()
        {
            var r = Deployer("/dict", "frobnicate");
            Assert.Equal(1, r.Code);
            Assert.Contains("未知 /dict 子命令", r.Err);
        }

        [Fact]
        public void InstallDeploysThroughTheEngine()
        {
            string build = Path.Combine(Install.UserDir, "build");
            // Removing build first means the prism file can only come from this install.
            if (Directory.Exists(build)) Directory.Delete(build, true);
            Assert.Equal(0, Deployer("/install", "ignored").Code);
            Assert.True(File.Exists(Path.Combine(build, "luna_pinyin.prism.bin")));
        }

        [Fact]
        public void OtherRequestsReachTheEngineUnchanged()
        {
            // The empty string and the trailing backslash check that quoting keeps them as
            // separate, unchanged arguments.
            var r = Deployer("/weird", "two words", "a\"quote", "", "C:\\dir\\");
            Assert.Equal(2, r.Code);
            // Each argument is expected on its own line of stderr; carriage returns are stripped
            // so line endings don't matter.
            Assert.Equal("/weird\ntwo words\na\"quote\n\nC:\\dir\\\n", r.Err.Replace("\r", ""));
        }

        [Fact]
        public void CenterStartsOrIsReportedMissing()
        {
            Assert.Equal(0, Deployer().Code);
            Assert.Equal(0, Deployer("/sync").Code);
            // A folder without CalnoZaCenter.exe.
            string alone = Install.Temp("alone");
            Directory.CreateDirectory(alone);
            // Only these three files are copied, so the center executable cannot be found beside
            // the deployer.
            foreach (var f in new[] { "CalnoZaDeployer.exe", "CalnoZaDeployer.exe.config", "libwinapi.so" })
                File.Copy(Path.Combine(Install.Out, f), Path.Combine(alone, f), true);
            foreach (var args in new[] { new string[0], new[] { "/sync" } })
            {
                var r = Install.Run(Path.Combine(alone, "CalnoZaDeployer.exe"), args);
                Assert.Equal(1, r.Code);
                Assert.Contains("未找到设置中心", r.Err);
            }
        }

        [Fact]
        public void BridgeTalksToARunningServer()
        {
            Install.Deployed();
            using (var server = Install.Start("CalnoZaServer.exe"))
            {
                try
                {
                    // The pause gives the server time to start before status is asked.
                    Thread.Sleep(1000);
                    Assert.Equal(true, Install.Run("CalnoZaBridge.exe", "status").Obj()["serverRunning"]);
                    Assert.Equal(0, Install.Run("CalnoZaBridge.exe", "deploy").Code);
                }
                finally { server.Kill(); }
                // Stdout is read after Kill, so it holds the server's log up to that point.
                string log = server.StandardOutput.ReadToEnd();
                int start = log.IndexOf("START_MAINTENANCE");
                Assert.True(start >= 0, log);
                Assert.True(log.IndexOf("END_MAINTENANCE") > start, log);
            }
        }
    }
}
