/*
 * Starts ObeliskServer.exe under mono with a free loopback port and its own HOME folder, collects
 * its standard output, and talks to it over a TCP connection that is opened on the first Send.
 * Send writes a telegram and reads one length-prefixed answer; SendOnly writes without reading and
 * needs a connection that an earlier Send opened. Disconnect closes gracefully and Abort resets;
 * both clear the client, so the next Send connects again. Dispose closes the client, kills the
 * process if it is still running, and deletes the home folder only when this instance created it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ObeliskServer.Tests
{
    /// <summary>
    /// ObeliskServer.exe started as the README starts it (Mono, a free port on 127.0.0.1), with
    /// its own home folder so that saved settings and the log file stay with the test.
    /// </summary>
    public sealed class ServerProcess : IDisposable
    {
        /// <summary>
        /// The server executable is expected next to the test assembly.
        /// </summary>
        public static readonly string ExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObeliskServer.exe");

        public readonly string Home;
        public readonly Process Process;
        private readonly StringBuilder output = new StringBuilder();
        private TcpClient client;
        private NetworkStream stream;
        /// <summary>
        /// True only when the constructor created the home folder, so a second process given an
        /// existing home never deletes it.
        /// </summary>
        private readonly bool ownHome;

        public ServerProcess(string logging = "false", string home = null, params string[] args)
        {
            ownHome = home == null;
            Home = home ?? Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "obelisk-" + Guid.NewGuid().ToString("N"))).FullName;
            // The port is chosen by the operating system, released, and passed to the server as an
            // argument.
            Port = FreePort();
            if (args.Length == 0)
            {
                // The default list is the port, then the logging value at every place except the
                // fifth, which is "false".
                args = new[] { Port.ToString(), logging, logging, logging, "false", logging };
            }
            // Only the executable path is quoted; the arguments are joined with spaces, so callers
            // quote their own.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + ExePath + "\" " + string.Join(" ", args));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // With HOME redirected and the XDG variables removed, paths the runtime derives from
            // them fall under Home instead of the user's real folders.
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            info.EnvironmentVariables.Remove("XDG_DATA_HOME");
            Process = Process.Start(info);
            // The handler runs on another thread, so it appends under the same lock that Output
            // reads under.
            Process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
        }

        public int Port { get; private set; }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public bool WaitForOutput(string text)
        {
            DateTime until = DateTime.Now.AddSeconds(60);
            // Polls every 100 ms for up to 60 seconds; the final check gives the result whether
            // the text arrived or time ran out.
            while (!Output.Contains(text) && DateTime.Now < until)
            {
                Thread.Sleep(100);
            }
            return Output.Contains(text);
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Connects on first use, and again after Disconnect.
        /// </summary>
        public byte[] Send(params byte[] telegram)
        {
            if (client == null)
            {
                Connect();
            }
            // The answer length is big-endian: a header of 00 03 means three more bytes, and the
            // returned array holds header and body together.
            stream.Write(telegram, 0, telegram.Length);
            byte[] header = ReadExactly(2);
            byte[] body = ReadExactly(header[0] * 256 + header[1]);
            byte[] answer = new byte[2 + body.Length];
            header.CopyTo(answer, 0);
            body.CopyTo(answer, 2);
            return answer;
        }

        public static byte[] WriteTelegram(byte flags, byte[] address, byte[] image)
        {
            // 9 header bytes plus the 16384-byte image; the length bytes 0x40 0x07 are 16391, the
            // total minus the two length bytes themselves, as 0x00 0x07 is for the 9-byte read
            // telegram.
            byte[] telegram = new byte[16393];
            new byte[] { 0x40, 0x07, 0x10, flags, 0x00, 0x0A }.CopyTo(telegram, 0);
            address.CopyTo(telegram, 6);
            image.CopyTo(telegram, 9);
            return telegram;
        }

        public static byte[] ReadTelegram(byte[] address)
        {
            return new byte[] { 0x00, 0x07, 0x20, 0x00, 0x00, 0x0A, address[0], address[1], address[2] };
        }

        /// <summary>
        /// Polls a state machine's status (0x11 write, 0x21 read) until it is idle and returns it.
        /// </summary>
        public byte[] WaitUntilIdle(byte statusCommand)
        {
            // After 15 minutes the last status is returned anyway, so the caller's checks fail
            // rather than hang.
            DateTime until = DateTime.Now.AddMinutes(15);
            while (true)
            {
                byte[] status = Send(0x00, 0x01, statusCommand);
                // Idle means bytes 3 and 4 of the status answer are both zero.
                if ((status[3] == 0 && status[4] == 0) || DateTime.Now > until)
                {
                    return status;
                }
                Thread.Sleep(500);
            }
        }

        public void SendOnly(params byte[] telegram)
        {
            // Uses the existing stream without connecting and reads no answer.
            stream.Write(telegram, 0, telegram.Length);
        }

        /// <summary>
        /// Closes the sending side and returns what the server then sends: 0 bytes once it has
        /// closed its side too.
        /// </summary>
        public int Disconnect()
        {
            // Shuts down only the sending side; the read then blocks, up to the 30-second receive
            // timeout, until the server sends a byte or closes its side, which reads as 0.
            client.Client.Shutdown(SocketShutdown.Send);
            int read = stream.Read(new byte[1], 0, 1);
            client.Close();
            client = null;
            return read;
        }

        /// <summary>
        /// Drops the connection with a reset, as a client does that dies.
        /// </summary>
        public void Abort()
        {
            // Lingering on with a timeout of 0 makes Close send a reset instead of a normal close.
            client.Client.LingerState = new LingerOption(true, 0);
            client.Client.Close();
            client = null;
        }

        private void Connect()
        {
            // Retries for up to 60 seconds because the freshly started server may not be listening
            // yet.
            DateTime until = DateTime.Now.AddSeconds(60);
            while (true)
            {
                try
                {
                    client = new TcpClient();
                    client.Connect(IPAddress.Loopback, Port);
                    client.ReceiveTimeout = 30000;
                    // Small telegrams and the split pieces go out at once instead of being held
                    // back and merged.
                    client.NoDelay = true;
                    stream = client.GetStream();
                    return;
                }
                catch (SocketException)
                {
                    client.Close();
                    if (DateTime.Now > until || Process.HasExited)
                    {
                        // Gives up when time runs out or the process has already exited, and puts
                        // the server's output and error text in the message.
                        throw new IOException("Server nicht erreichbar: " + Output + Process.StandardError.ReadToEnd());
                    }
                    Thread.Sleep(200);
                }
            }
        }

        private byte[] ReadExactly(int count)
        {
            byte[] data = new byte[count];
            int read = 0;
            while (read < count)
            {
                // A read can return fewer bytes than asked for, so the loop continues until count
                // bytes have arrived; 0 means the server closed the connection.
                int n = stream.Read(data, read, count - read);
                if (n == 0)
                {
                    throw new IOException("Verbindung vom Server geschlossen");
                }
                read += n;
            }
            return data;
        }

        public void Dispose()
        {
            if (client != null)
            {
                client.Close();
            }
            // Kills the server if it is still running and waits up to 10 seconds for it to exit.
            if (!Process.HasExited)
            {
                Process.Kill();
                Process.WaitForExit(10000);
            }
            if (ownHome)
            {
                // Deletes the home folder with everything in it, but only if this instance created
                // it.
                Directory.Delete(Home, true);
            }
        }
    }
}
