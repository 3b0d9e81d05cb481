// Stands in for CalnoZaServer.exe, the resident engine process, which is not in this repository:
// it serves the per-user pipe that CalnoZaBridge, Backend and the tray talk to, keeps the four
// option switches, and writes each request it handles as a line on standard output.
using System;
using System.IO;
using System.IO.Pipes;

namespace CalnoZa
{
    internal static class Server
    {
        const uint IPC_ECHO = 0x8001;
        const uint IPC_START_MAINTENANCE = 0x8009;
        const uint IPC_END_MAINTENANCE = 0x800A;
        const uint IPC_TOGGLE_OPTION = 0x8011;
        const uint IPC_GET_OPTION_STATE = 0x8012;
        // Bit n is option n switched on: 1 English mode, 2 English punctuation, 4 full width,
        // 8 traditional output.
        static uint options = 0;

        private static string Handle(uint msg, uint w, ref uint reply)
        {
            switch (msg)
            {
                case IPC_ECHO: reply = 1; return "IPC_ECHO";
                case IPC_START_MAINTENANCE: reply = 1; return "START_MAINTENANCE";
                case IPC_END_MAINTENANCE: reply = 1; return "END_MAINTENANCE";
                case IPC_TOGGLE_OPTION:
                    if (w < 4) options ^= 1u << (int)w;
                    reply = (options ^ 8) | 16;
                    return "TOGGLE_OPTION";
                case IPC_GET_OPTION_STATE: reply = (options ^ 8) | 16; return "GET_OPTION_STATE";
            }
            return null;
        }

        private static bool ReadFull(Stream s, byte[] b)
        {
            int got = 0;
            while (got < b.Length)
            {
                int n = s.Read(b, got, b.Length - got);
                if (n <= 0) return false;
                got += n;
            }
            return true;
        }

        private static int Main(string[] args)
        {
            string name = Environment.UserName + "\\CalnoZaNamedPipe";
            // Windows clients read the pipe in message mode; other systems offer byte mode only.
            PipeTransmissionMode mode = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte;
            while (true)
            {
                using (NamedPipeServerStream pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, mode))
                {
                    pipe.WaitForConnection();
                    byte[] req = new byte[12];
                    try
                    {
                        while (ReadFull(pipe, req))
                        {
                            uint msg = BitConverter.ToUInt32(req, 0), w = BitConverter.ToUInt32(req, 4),
                                l = BitConverter.ToUInt32(req, 8), reply = 0;
                            string what = Handle(msg, w, ref reply);
                            if (what != null)
                            {
                                Console.WriteLine(what + " " + w + " " + l + " -> " + reply);
                                Console.Out.Flush();
                            }
                            pipe.Write(BitConverter.GetBytes(reply), 0, 4);
                            pipe.Flush();
                        }
                    }
                    // A client that leaves mid-request ends only its own connection.
                    catch (IOException) { }
                }
            }
        }
    }
}
