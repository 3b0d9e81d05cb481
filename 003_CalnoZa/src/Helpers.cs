using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace CalnoZa
{
    internal static class Json
    {
        internal static string Str(string s)
        {
            var b = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c == '\n') b.Append("\\n");
                else if (c == '\r') b.Append("\\r");
                else if (c == '\t') b.Append("\\t");
                else if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4"));
                else b.Append(c);
            }
            return b.Append('"').ToString();
        }

        internal static string Arr(IEnumerable<string> items)
        {
            var parts = new List<string>();
            foreach (string s in items) parts.Add(Str(s));
            return "[" + string.Join(",", parts.ToArray()) + "]";
        }
    }

    /// <summary>
    /// NUL-terminated UTF-8 strings in unmanaged memory, the engine's string form.
    /// </summary>
    internal static class Utf8
    {
        internal static IntPtr Alloc(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            IntPtr p = Marshal.AllocHGlobal(b.Length + 1);
            Marshal.Copy(b, 0, p, b.Length);
            Marshal.WriteByte(p, b.Length, 0);
            return p;
        }

        internal static void Free(IntPtr p)
        {
            Marshal.FreeHGlobal(p);
        }

        internal static string Read(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0) n++;
            byte[] b = new byte[n];
            Marshal.Copy(p, b, 0, n);
            return Encoding.UTF8.GetString(b);
        }
    }

    /// <summary>
    /// One connection to the resident CalnoZaServer on the pipe PipeTransact uses; it stays open
    /// across calls so START_MAINTENANCE and END_MAINTENANCE go over the same connection.
    /// </summary>
    internal sealed class ServerPipe : IDisposable
    {
        System.IO.Pipes.NamedPipeClientStream cli;

        internal bool TryConnect()
        {
            try
            {
                cli = new System.IO.Pipes.NamedPipeClientStream(".",
                    Environment.UserName + "\\CalnoZaNamedPipe", System.IO.Pipes.PipeDirection.InOut);
                cli.Connect(600);
                return true;
            }
            catch
            {
                Dispose();
                return false;
            }
        }

        /// <summary>
        /// The request is msg, wParam, lParam as little-endian 32-bit values; the reply is read as
        /// 4 bytes (no message mode, which Mono refuses on Linux), or null if it doesn't come.
        /// </summary>
        internal System.Nullable<uint> Transact(uint msg, uint w, uint l)
        {
            if (cli == null) return null;
            try
            {
                var req = new byte[12];
                BitConverter.GetBytes(msg).CopyTo(req, 0);
                BitConverter.GetBytes(w).CopyTo(req, 4);
                BitConverter.GetBytes(l).CopyTo(req, 8);
                cli.Write(req, 0, 12);
                cli.Flush();
                var rep = new byte[4];
                int got = 0;
                while (got < 4)
                {
                    int n = cli.Read(rep, got, 4 - got);
                    if (n <= 0) break;
                    got += n;
                }
                return got == 4 ? BitConverter.ToUInt32(rep, 0) : default(System.Nullable<uint>);
            }
            catch { return null; }
        }

        public void Dispose()
        {
            if (cli != null) cli.Dispose();
            cli = null;
        }
    }
}
