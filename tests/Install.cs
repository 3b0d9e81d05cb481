using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

// The programs share one user dir and one resident pipe, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalnoZa.Tests
{
    public sealed class Result
    {
        public int Code;
        public string Out;
        public string Err;

        public Dictionary<string, object> Obj()
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Out);
        }
    }

    /// <summary>The install folder out/ and one user dir for the whole run, deployed once.</summary>
    public static class Install
    {
        public static readonly string Out = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "out"));
        public static readonly string UserDir;
        static bool deployed;

        static Install()
        {
            string home = Path.Combine(Path.GetTempPath(), "calnoza-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            UserDir = Path.Combine(home, "CalnoZa");
            // Mono puts ApplicationData under XDG_CONFIG_HOME; the bridge and Backend then agree on
            // the user dir, and children inherit it.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            Environment.SetEnvironmentVariable("IME_USER_DIR", UserDir);
            Environment.SetEnvironmentVariable("IME_INSTALL_DIR", Out);
        }

        public static string Temp(string name)
        {
            string dir = Path.Combine(Path.GetDirectoryName(UserDir), "tmp");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        /// <summary>A full deploy takes seconds, so the first caller does it for all.</summary>
        public static Result Deploy()
        {
            var r = Run("CalnoZaBridge.exe", "deploy");
            deployed = deployed || r.Code == 0;
            Assert.True(deployed, r.Out + r.Err);
            return r;
        }

        public static void Deployed()
        {
            if (!deployed) Deploy();
        }

        public static Process Start(string exe, params string[] args)
        {
            var b = new StringBuilder("\"" + Path.Combine(Out, exe) + "\"");
            foreach (var a in args) b.Append(" \"").Append(a.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
            var s = new ProcessStartInfo("mono", b.ToString());
            s.UseShellExecute = false;
            s.RedirectStandardOutput = true;
            s.RedirectStandardError = true;
            s.StandardOutputEncoding = Encoding.UTF8;
            s.StandardErrorEncoding = Encoding.UTF8;
            return Process.Start(s);
        }

        public static Result Run(string exe, params string[] args)
        {
            using (var p = Start(exe, args))
            {
                var err = p.StandardError.ReadToEndAsync();
                var r = new Result { Out = p.StandardOutput.ReadToEnd() };
                p.WaitForExit();
                r.Err = err.Result;
                r.Code = p.ExitCode;
                return r;
            }
        }

        /// <summary>Types a word and commits it, so the user dictionary has an entry.</summary>
        public static void Commit(string keys)
        {
            Deployed();
            var r = Run("CalnoZaBridge.exe", "type", keys, "luna_pinyin", "--commit");
            Assert.Equal(0, r.Code);
        }
    }
}
