/*
 * Checks the server's answers to short telegrams, its connection handling, the showinfo mode and
 * its console logging, each test against a fresh server process and home folder from
 * ServerProcess. A telegram is two big-endian length bytes followed by that many bytes, starting
 * with the command, and answers come back in the same form. Some tests rely on state the server
 * keeps between telegrams: command 0x01 saves a connection that read and write starts need, and a
 * second process given the same home folder finds it again. Write and read telegrams are built by
 * ServerProcess.WriteTelegram and ReadTelegram.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace ObeliskServer.Tests
{
    /// <summary>
    /// The short telegrams of AppMain.ParseDataReceivedFromClient, the info mode and logging,
    /// each against a server process of its own.
    /// </summary>
    public class ServerJobTests
    {
        /// <summary>
        /// Device address 1.1.5 as three bytes.
        /// </summary>
        private static readonly byte[] Device = { 1, 1, 5 };

        [Fact]
        public void Status_AnswersIdleMachinesAndFalconOk()
        {
            using (ServerProcess server = new ServerProcess())
            {
                // Length 3, the command 0x00 echoed, then two zero bytes; while a write runs the
                // first of them becomes 1.
                Assert.Equal(new byte[] { 0x00, 0x03, 0x00, 0x00, 0x00 }, server.Send(0x00, 0x01, 0x00));
            }
        }

        [Fact]
        public void FalconVersion_AnswersMajorAndMinorOfTheDriver()
        {
            using (ServerProcess server = new ServerProcess())
            {
                Assert.Equal(new byte[] { 0x00, 0x03, 0x02, 0x01, 0x00 }, server.Send(0x00, 0x01, 0x02));
            }
        }

        [Fact]
        public void UnknownCommand_AnswersFE()
        {
            using (ServerProcess server = new ServerProcess())
            {
                // An unknown command such as 0x77 is answered with the single byte 0xFE after the
                // length.
                Assert.Equal(new byte[] { 0x00, 0x01, 0xFE }, server.Send(0x00, 0x01, 0x77));
            }
        }

        [Fact]
        public void TelegramInTwoPieces_IsAnsweredWhole()
        {
            using (ServerProcess server = new ServerProcess())
            {
                // A full telegram first opens the connection; then only the length bytes are sent,
                // and the pause lets them reach the server before the command byte follows, so the
                // server has to join both pieces into one telegram.
                server.Send(0x00, 0x01, 0x00);
                server.SendOnly(0x00, 0x01);
                Thread.Sleep(300);

                Assert.Equal(new byte[] { 0x00, 0x03, 0x02, 0x01, 0x00 }, server.Send(0x02));
            }
        }

        [Fact]
        public void ClientThatLeaves_IsClosed_AndTheNextClientIsAnswered()
        {
            // Logging is switched on so that the test can wait for the server's receive-error line
            // on its output.
            using (ServerProcess server = new ServerProcess("true"))
            {
                server.Send(0x00, 0x01, 0x00);
                // 0 means the server closed its side after the client shut down its sending side.
                Assert.Equal(0, server.Disconnect());

                // Send reconnects because Disconnect cleared the client; after the reset from
                // Abort the server must log a receive error and still answer the next new
                // connection.
                Assert.Equal(new byte[] { 0x00, 0x03, 0x00, 0x00, 0x00 }, server.Send(0x00, 0x01, 0x00));
                server.Abort();
                Assert.True(server.WaitForOutput("Fehler beim Empfang vom Client"));

                Assert.Equal(new byte[] { 0x00, 0x03, 0x00, 0x00, 0x00 }, server.Send(0x00, 0x01, 0x00));
            }
        }

        [Fact]
        public void End_ServerExits()
        {
            using (ServerProcess server = new ServerProcess())
            {
                server.Send(0x00, 0x01, 0x00);
                // Command 0xFF ends the server, so no answer is read.
                server.SendOnly(0x00, 0x01, 0xFF);

                Assert.True(server.Process.WaitForExit(60000));
            }
        }

        [Fact]
        public void LastReadData_BeforeAnyRead_AnswersNoData()
        {
            using (ServerProcess server = new ServerProcess())
            {
                // Before any read, 0x22 answers the single byte 0x35; after a finished read it
                // answers 0x40 0x01 0x34 followed by the data.
                Assert.Equal(new byte[] { 0x00, 0x01, 0x35 }, server.Send(0x00, 0x01, 0x22));
            }
        }

        [Fact]
        public void ConnectionManager_SavesTheConnectionThatReadAndWriteOpen()
        {
            using (ServerProcess server = new ServerProcess())
            {
                // no saved connection yet: the read machine cannot open the property access
                Assert.Equal(new byte[] { 0x00, 0x02, 0x20, 0x04 }, server.Send(ServerProcess.ReadTelegram(Device)));

                // Command 0x01 saves a connection; afterwards the same read start that failed with
                // 0x04 answers 0x00.
                Assert.Equal(new byte[] { 0x00, 0x02, 0x01, 0x00 }, server.Send(0x00, 0x01, 0x01));
                Assert.Equal(new byte[] { 0x00, 0x02, 0x20, 0x00 }, server.Send(ServerProcess.ReadTelegram(Device)));

                // the next start finds the saved connection
                using (ServerProcess restarted = new ServerProcess(home: server.Home))
                {
                    // The second process shares the first one's home and so finds the saved
                    // connection; only the outer process deletes that folder.
                    Assert.Equal(new byte[] { 0x00, 0x02, 0x10, 0x00 }, restarted.Send(ServerProcess.WriteTelegram(0, Device, new byte[16384])));
                }
            }
        }

        [Fact]
        public void Reset_StopsARunningWrite()
        {
            using (ServerProcess server = new ServerProcess())
            {
                server.Send(0x00, 0x01, 0x01);
                Assert.Equal(new byte[] { 0x00, 0x02, 0x10, 0x00 }, server.Send(ServerProcess.WriteTelegram(0, Device, new byte[16384])));

                // Reset (0x03) answers like the status command with both machines idle.
                Assert.Equal(new byte[] { 0x00, 0x03, 0x00, 0x00, 0x00 }, server.Send(0x00, 0x01, 0x03));
                // Bytes 3 and 4 of the write status form a 16-bit big-endian value; 0 means the
                // write machine is idle.
                byte[] status = server.Send(0x00, 0x01, 0x11);
                Assert.Equal(0, status[3] * 256 + status[4]);
            }
        }

        [Fact]
        public void Refusals_AnswerTheirErrorReason()
        {
            using (ServerProcess server = new ServerProcess())
            {
                server.Send(0x00, 0x01, 0x01);

                // device address 0.0.0: the machines' start fails
                byte[] invalid = { 0, 0, 0 };
                // A write start refused for an invalid address answers 0x05, a read start 0x04,
                // the same code as a read with no saved connection.
                Assert.Equal(new byte[] { 0x00, 0x02, 0x10, 0x05 }, server.Send(ServerProcess.WriteTelegram(0, invalid, new byte[16384])));
                Assert.Equal(new byte[] { 0x00, 0x02, 0x20, 0x04 }, server.Send(ServerProcess.ReadTelegram(invalid)));

                Assert.Equal(new byte[] { 0x00, 0x02, 0x10, 0x00 }, server.Send(ServerProcess.WriteTelegram(0, Device, new byte[16384])));
                // The first byte after the command is 1 while the write machine runs.
                Assert.Equal(new byte[] { 0x00, 0x03, 0x00, 0x01, 0x00 }, server.Send(0x00, 0x01, 0x00));

                // a write runs: neither a second write nor a read may start
                Assert.Equal(new byte[] { 0x00, 0x02, 0x10, 0x01 }, server.Send(ServerProcess.WriteTelegram(0, Device, new byte[16384])));
                // A busy server refuses both a second write and a read with 0x01.
                Assert.Equal(new byte[] { 0x00, 0x02, 0x20, 0x01 }, server.Send(ServerProcess.ReadTelegram(Device)));
            }
        }

        [Fact]
        public void ShowInfo_WritesTheInfoTextInUtf16()
        {
            // A unique file name in the temp folder, so parallel runs do not share it.
            string file = Path.Combine(Path.GetTempPath(), "obelisk-info-" + Guid.NewGuid().ToString("N") + ".txt");
            // Given arguments replace the default list, so no port or logging values are passed;
            // the path is quoted in case it contains spaces.
            using (ServerProcess server = new ServerProcess(args: new[] { "showinfo", "\"" + file + "\"" }))
            {
                // the process then waits on its message box
                DateTime until = DateTime.Now.AddSeconds(60);
                // Waits until the file appears, the process exits or 60 seconds pass.
                while (!File.Exists(file) && !server.Process.HasExited && DateTime.Now < until)
                {
                    Thread.Sleep(200);
                }
                // Gives the server time to finish writing after the file first appears.
                Thread.Sleep(500);

                byte[] bytes = File.ReadAllBytes(file);
                // FF FE is the UTF-16 little-endian byte order mark; the text is decoded from the
                // third byte on.
                Assert.Equal(new byte[] { 0xFF, 0xFE }, new[] { bytes[0], bytes[1] });
                string text = Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
                Assert.Contains("Pfad zum Logfile : " + server.Home, text);
                Assert.Contains("Falcon ist vorhanden. Version: 1.0.0.0", text);
                // The process is still waiting on its message box, so disposing it below kills it.
                Assert.False(server.Process.HasExited);
            }
            File.Delete(file);
        }

        [Fact]
        public void Logging_GoesToTheConsoleOnlyWhenSwitchedOn()
        {
            // Two processes run at once, each with its own port and home folder.
            using (ServerProcess quiet = new ServerProcess("false"))
            using (ServerProcess logging = new ServerProcess("true"))
            {
                logging.Send(0x00, 0x01, 0x00);
                Assert.True(logging.WaitForOutput("3 Bytes vom Client empfangen: 00 01 00"));
                // The listening line appears only with logging on; the quiet process must not
                // print it.
                Assert.Contains("Socket startet listening auf Port " + logging.Port, logging.Output);

                // untyped lines go to the console even with logging off
                quiet.Send(ServerProcess.ReadTelegram(Device));
                Assert.True(quiet.WaitForOutput("Obelisk-Daten lesen von pyhsikalische Adresse 1.1.5"));
                Assert.DoesNotContain("Socket startet listening", quiet.Output);
            }
        }
    }
}
