/*
 * Provides the second machine in crewmate tests. Peer starts the example program in its own
 * process with its own config folder, feeds it command lines on standard input, and collects its
 * output for text checks. RawPeer is a bare TCP client or host that writes the loopback link's
 * frames itself. Peer.Until is the shared wait loop: it advances this process's game in real time
 * until a condition holds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace LethalZero.Tests
{
    /// <summary>The other machine: the example started in its own process, fed lines and read back.</summary>
    internal sealed class Peer : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// A fresh temporary folder per peer, passed with --config and deleted on Dispose, so peers
        /// never share settings.
        /// </summary>
        private readonly string configDir = Path.Combine(Path.GetTempPath(), "lethalzero-peer-" + Guid.NewGuid().ToString("N"));

        internal Peer(params string[] args)
        {
            // The build configuration is read from the name of the folder above the test output
            // folder, so the example is taken from the matching build.
            string config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            string dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../example/bin", config, "net10.0/Example.dll"));
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(dll);
            foreach (string a in args) start.ArgumentList.Add(a);
            start.ArgumentList.Add("--config");
            start.ArgumentList.Add(configDir);
            process = Process.Start(start);
            // Output arrives on a reader thread, so both appending here and reading in Saw take
            // the lock on the builder.
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
        }

        internal void Send(params string[] lines)
        {
            foreach (string line in lines) process.StandardInput.WriteLine(line);
        }

        internal bool Saw(string text)
        {
            lock (output) return output.ToString().Contains(text);
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. WaitForExit comes before the folder is
            // deleted, so the process is gone first.
            if (!process.HasExited) process.Kill(true);
            process.WaitForExit();
            process.Dispose();
            if (Directory.Exists(configDir)) Directory.Delete(configDir, true);
        }

        internal static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port, which is read back and released
            // for the caller to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs this machine's game in real time until the condition holds or the time is up.</summary>
        internal static bool Until(Func<bool> done, float seconds = 20f)
        {
            var clock = Stopwatch.StartNew();
            double last = 0;
            // The condition is checked before any step, so one that already holds returns true at
            // once. Each step passes the real time since the last one, at least 0.001 s.
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(5);
                double now = clock.Elapsed.TotalSeconds;
                Engine.Step((float)Math.Max(0.001, now - last));
                last = now;
            }
            return true;
        }
    }

    /// <summary>A machine speaking the loopback link's frames by hand: a build of the plug-in this one is not.</summary>
    internal sealed class RawPeer : IDisposable
    {
        private readonly TcpClient socket;
        private readonly TcpListener listener;

        private RawPeer(TcpClient socket, TcpListener listener = null)
        {
            this.socket = socket;
            this.listener = listener;
        }

        internal static RawPeer Connect(int port)
        {
            var socket = new TcpClient();
            socket.Connect(IPAddress.Loopback, port);
            return new RawPeer(socket);
        }

        /// <summary>A host that welcomes the first crewmate as client 1.</summary>
        internal static Task<RawPeer> Host(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            return Task.Run(() =>
            {
                var peer = new RawPeer(listener.AcceptTcpClient(), listener);
                // The welcome is a kind-0 frame holding the unsigned 64-bit value 1, making the
                // first crewmate client 1.
                peer.Frame(0, w => w.Write(1UL));
                return peer;
            });
        }

        /// <summary>
        /// Writes a length-prefixed frame: a 4-byte placeholder, the kind byte and the body, then
        /// overwrites the placeholder with the length minus those 4 bytes. Example: the welcome's
        /// kind byte plus 8-byte body gives 13 bytes and a prefix of 9.
        /// </summary>
        private void Frame(byte kind, Action<BinaryWriter> body)
        {
            var buffer = new MemoryStream();
            var w = new BinaryWriter(buffer);
            w.Write(0);
            w.Write(kind);
            body(w);
            byte[] frame = buffer.ToArray();
            BitConverter.GetBytes(frame.Length - 4).CopyTo(frame, 0);
            socket.GetStream().Write(frame, 0, frame.Length);
        }

        /// <summary>A named message carrying a payload as ZeroNet builds it.</summary>
        internal void Named(string name, Action<BinaryWriter> write)
        {
            byte[] payload = Net.ZeroNet.Build(write);
            Frame(1, w =>
            {
                // Kind 1 carries the length-prefixed name, then the byte count of the rest (a
                // 4-byte length plus the payload), then the payload's length and the payload.
                w.Write(name);
                w.Write(payload.Length + 4);
                w.Write(payload.Length);
                w.Write(payload);
            });
        }

        public void Dispose()
        {
            socket.Dispose();
            listener?.Stop();
        }
    }
}
