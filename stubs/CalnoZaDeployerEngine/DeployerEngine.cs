// Stands in for CalnoZaDeployerEngine.exe, the native deployer engine, which is not in this
// repository: /deploy deploys through CalnoZaBridge.exe beside it; any other request is refused.
using System;
using System.Diagnostics;
using System.IO;

namespace CalnoZa
{
    internal static class DeployerEngine
    {
        private static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "/deploy")
            {
                string bridge = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CalnoZaBridge.exe");
                ProcessStartInfo s = new ProcessStartInfo(bridge, "deploy");
                s.UseShellExecute = false;
                using (Process p = Process.Start(s))
                {
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            // The refused request is shown one argument a line, so a caller can see exactly what
            // arrived.
            foreach (string a in args) Console.Error.WriteLine(a);
            return 2;
        }
    }
}
