/*
 * Runs a TCP command server through which a client starts, watches and stops two state machines,
 * one that writes a 16384-byte data block to a physical address through the IFalcon interface and
 * one that reads from such an address. RunApplication creates the Falcon interface and its
 * FalconApi wrapper, and optionally starts a SocketServer on the command-line port. It then blocks
 * in MainLoop, which steps whichever state machine is active until mreQuit is set or Quit becomes
 * true. Socket events arrive on callback threads, where each complete telegram is parsed and
 * answered through state.txBuffer, so the loop and the handlers share smDataRead, smDataWrite,
 * dataLastRead and falcon. Every telegram starts with a two-byte length, high byte first, that
 * counts only the bytes after those two.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;

using DotNetUtilities.Helpers;
using DotNetUtilities.EventArgsClasses;

using ObeliskServer.Falcon;
using ObeliskServer.Utilities;
using ObeliskServer.FalconInterface;
using ObeliskServer.Sockets;
using ObeliskServer.Forms;
using ObeliskServer.Properties;

namespace ObeliskServer
{
    public class AppMain
    {
        #region Fields

        /// <summary>
        /// Set by CloseObeliskServer from a socket thread; MainLoop waits on it instead of
        /// sleeping, so a close command ends the current wait at once rather than after the full
        /// interval.
        /// </summary>
        public ManualResetEvent mreQuit = new ManualResetEvent(false);
        /// <summary>
        /// Pause in milliseconds between state-machine steps while one machine is active; the
        /// constructor only replaces it with configured values of at least 10.
        /// </summary>
        private int interval = 10;

        /// <summary>
        /// Wraps falcon and is built in RunApplication even when falcon is null; the
        /// connection-manager command goes through it.
        /// </summary>
        public static FalconApi falconApi;


        /// <summary>
        /// applikation soll beendet werden
        /// </summary>
        public bool Quit;

        /// <summary>
        /// Der Socket
        /// </summary>
        public SocketServer serverSocket;

        /// <summary>
        /// Stays null when the FalconInterfaceStatic constructor throws; every command handler
        /// checks for null before touching it.
        /// </summary>
        public IFalcon falcon = null;

        /// <summary>
        /// Replaced by each accepted read command and handed to smDataRead.Start; command 0x22
        /// answers with its data array.
        /// </summary>
        public ObeliskData dataLastRead = null;

        private ushort dbgMainLoopCounter = 0;                                          // Debug

        private ObeliskStateMachineRead smDataRead;     // Statemachine Daten lesen
        private ObeliskStateMachineWrite smDataWrite;   // Statemachine Daten schreiben

        public static FrmDebug frmDebug = null;             // Debuginfos

        #endregion

        #region Constructors

        /// <summary>
        /// Creates both state machines before the loop or any socket handler can reach them. A
        /// configured interval below 10 is ignored, e.g. 5 keeps the default of 10 ms, while 25
        /// gives 25 ms.
        /// </summary>
        public AppMain()
        {
            smDataRead = new ObeliskStateMachineRead();
            smDataWrite = new ObeliskStateMachineWrite();

            // Example: IntervalStateMachines = 5 fails this test, so interval stays 10.
            if (Settings.Default.IntervalStateMachines >= 10)
            {
                interval = Settings.Default.IntervalStateMachines;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Blocks the calling thread until MainLoop ends. When listening fails, Quit is already
        /// true, so the loop body never runs and the machines are only stopped. When the port is -1
        /// no server is created, and the loop ends only through mreQuit or a ThreadAbortException.
        /// </summary>
        public void RunApplication()
        {
            LogFile.LogString("Falcon Server gestartet", LogEntryType.Application);

            LogFile.LogStringArray(Program.args, "Command-Line: ", "Keine Parameter", LogEntryType.Application);
            
            // Erstelle Falcon-Interface
            try
            {
                // A failure here is caught and leaves falcon null, so the server still starts;
                // clients then see CouldNotLoadFalconAssembly in the status reply and error code
                // 0x03 on start commands.
                falcon = new FalconInterfaceStatic();
            }
            catch (Exception e)
            {
                falcon = null;
            }

            falconApi = new FalconApi(falcon);

            if (Program.ClArgs.Port != -1)
            {
                // Erstelle Server-Socket
                serverSocket = new SocketServer();

                // The handlers must be attached before StartListening, because the accept callback
                // can raise ClientConnected as soon as listening begins.
                serverSocket.ClientConnected += new EventHandler<MyEventArgsObject>(serverSocket_ClientConnected);
                serverSocket.DataReceived += new EventHandler<MyEventArgsObject>(serverSocket_Received);
                serverSocket.DataSent += new EventHandler<MyEventArgsObject>(serverSocket_DataSent);

                // Start Listening ..
                try
                {
                    serverSocket.StartListening(Program.ClArgs.Port);
                }
                catch (Exception e)
                {
                    LogFile.LogString("Das Abhören des Ports " + Program.ClArgs.Port.ToString() + " vom Server ist fehlgeschlagen. " +
                        "Applikation  wird beendent. Exception: " + e.Message, LogEntryType.Socket);

                    Quit = true;
                }
            }

            MainLoop();

            LogFile.LogApplicationClosed("Falcon Server wird beendet");
        }

        #region Hauptloop

        /// <summary>
        /// While a machine is active, one step runs per interval; when both are idle the loop polls
        /// every 500 ms. WaitOne returns true only when mreQuit is set, which ends the loop. Both
        /// machines are stopped afterwards, the write machine first.
        /// </summary>
        private void MainLoop()
        {

           
            while (!Quit)
            {
                
                try
                {
                    if (DoStateMachines())
                    {
                        if (mreQuit.WaitOne(interval))
                        {
                            Quit = true;
                        }
                    }
                    else
                    {
                        if (mreQuit.WaitOne(500))
                        {
                            // kein Event -> 500 ms Pause in der State-Machine

                            Quit = true;
                        }

                    }
                }
                catch (ThreadAbortException)
                    {
                        // Thread Abort Exception auslösen um aus dem Loop rauszukommen
                        LogFile.LogString("Thread Abort Exception ausgelöst. Applikation wird beendet.");
                        Quit = true;
                    }
            }
            
            smDataWrite.Stop();
            smDataRead.Stop();
        }

        /// <summary>
        /// Runs exactly one step per call. Writing has priority: if both machines are active, only
        /// the write machine advances. Returns true when a step ran, which tells MainLoop to use
        /// the short wait.
        /// </summary>
        private bool DoStateMachines()
        {
            bool retval = false;

            if (smDataWrite.IsActive)
            {
                smDataWrite.StateMachine();
                retval = true;
            }
            else if (smDataRead.IsActive) // Daten lesen
            {
                smDataRead.StateMachine();
                retval = true;
            }
            
            return retval;
        }


        #endregion

        #region Socket
        

        /// <summary>
        /// SocketServer only receives on request, so without this first StartReceiving the client's
        /// first telegram would never be read.
        /// </summary>
        private void serverSocket_ClientConnected(object sender, MyEventArgsObject e)
        {
            // Warte auf Daten vom Client
            StateObject state = e.value as StateObject;
            if (state == null)
            {
                LogFile.LogString("Ungültiger Empfang vom Client", LogEntryType.Socket);
                return;
            }
            serverSocket.StartReceiving(state);
            
        }

        /// <summary>
        /// Only logs the reply. The logged length is taken from the txBuffer header, e.g.
        /// {0x00,0x03,...} gives 3 + 2 = 5 bytes; the bytes actually sent are txBuffer.Length, as
        /// passed to BeginSend in SocketServer.
        /// </summary>
        private void serverSocket_DataSent(object sender, MyEventArgsObject e)
        {
            StateObject state = e.value as StateObject;
            if (state == null)
            {
                LogFile.LogString("Ungültiges Senden vom Server");
                return;
            }

                    // Länge der Telegramms mittels des Header prüfen
            int len = ConversionHelper.HiLoToInt(state.txBuffer[0], state.txBuffer[1]);
            len += 2;       // +2 für Headerlänge!


            byte[] serverBytes = new byte[len];         // Länge des bekannten Client-Sendedaten
            for (int i = 0; i < len; i++)
            {
                serverBytes[i] = state.txBuffer[i];
            }


            LogFile.LogString(serverBytes.Length.ToString() + " Bytes an Client gesendet: " + ConversionHelper.BytesToHexString(serverBytes),
                LogEntryType.Socket);
        }

        /// <summary>
        /// Called once SocketServer has either the full length from the header or a full buffer.
        /// Example: header bytes 0x00,0x01 give 1 + 2 = 3 bytes, a short command.
        /// </summary>
        private void serverSocket_Received(object sender, MyEventArgsObject e)
        {

            StateObject state = e.value as StateObject;
            if (state == null)
            {
                LogFile.LogString("Ungültiger Empfang vom Client");
                return;
            }


            // Länge der Telegramms mittels des Header prüfen
            int len = ConversionHelper.HiLoToInt(state.rxBuffer[0], state.rxBuffer[1]);
            len += 2;       // +2 für Headerlänge!

            // A header that claims more bytes than rxBuffer holds is logged and the telegram is
            // dropped; receiving restarts on the same state object.
            if (len < 2 || len > state.rxBuffer.Length)
            {
                LogFile.LogString("Ungültige Telegrammlänge vom Client empfangen: " + len.ToString(), LogEntryType.Socket);
                serverSocket.StartReceiving(state);
                return;
            }

            byte[] clientBytes = new byte[len];         // Länge des bekannten Client-Sendedaten
            for (int i = 0; i < len; i++)
            {
                clientBytes[i] = state.rxBuffer[i];
            }
            
            // Telegrams under 16 bytes are logged in full as hex, a 16390-byte one only by its
            // length; other lengths are not logged here.
            if (clientBytes.Length < 16)
            {
                LogFile.LogString(clientBytes.Length.ToString() + " Bytes vom Client empfangen: " + ConversionHelper.BytesToHexString(clientBytes),
                LogEntryType.Socket);
            }
            else if (clientBytes.Length == 16390)
            {
                LogFile.LogString(clientBytes.Length.ToString() + " Bytes vom Client empfangen.", LogEntryType.Socket);
            }
            ParseDataReceivedFromClient(clientBytes, state);
        }


        /// <summary>
        /// Dispatches on the exact telegram length plus header bytes. Each branch either sends a
        /// reply, where Send with receive-after-send restarts receiving, or calls StartReceiving
        /// itself. The exception is 0xFF, which shuts the connection down, so reception otherwise
        /// resumes after every telegram.
        /// </summary>
        private void ParseDataReceivedFromClient(byte[] rxData, StateObject state)
        {
            if (rxData == null || rxData.Length == 0)
            {
                serverSocket.StartReceiving(state);
                return;
            }

            #region Kommandos

            // kurze Kommandos ...
            if (rxData.Length == 3 && rxData[0] == 0x00 && rxData[1] == 0x01)
            {
                switch (rxData[2])
                {
                    case 0x00:      // Status
                        state.txBuffer = MakeStatusArray();
                        serverSocket.Send(state, true);
                        break;

                    case 0x01:      // Falcon-Connection-Manager anzeigen
                        state.txBuffer = ShowFalconConnectionManager();
                        serverSocket.Send(state, true);
                        break;

                    case 0x02:      // Falcon-Version senden
                        state.txBuffer = SendFalconVersion();
                        serverSocket.Send(state, true);
                        break;

                    // Stops both machines and answers with the same status reply as command 0x00,
                    // so that reply also carries command byte 0x00.
                    case 0x03:      // Resetting
                        smDataRead.Stop();
                        smDataWrite.Stop();

                        state.txBuffer = MakeStatusArray();
                        serverSocket.Send(state, true);
                     

                        break;

                    case 0x11:      // Status State-Machine "Daten-Senden"
                        state.txBuffer = MakeStatusSMSendData();
                        serverSocket.Send(state, true);

                        break;

                    case 0x21:      // Status State-Machine "Daten-lesen"
                        state.txBuffer = MakeStatusSMReadData();
                        serverSocket.Send(state, true);
                        break;

                    case 0x22:       // Gelesene Obelisk-Daten senden
                        state.txBuffer = GetLastReadData();
                        serverSocket.Send(state, true);
                        break;

                        
                    // Sends no reply and starts no further receive; the connection is shut and
                    // mreQuit is set, which ends MainLoop and with it RunApplication.
                    case 0xFF:      // Ende-Kennzeichen für Obelisk-Server
                        CloseObeliskServer(state);
                        break;


                    // Echoes the short-command header with 0xFE in place of the command byte.
                    default:        // unbekanntes Kommando
                        state.txBuffer = new byte[3];
                        state.txBuffer[0] = 0x00;
                        state.txBuffer[1] = 0x01;
                        state.txBuffer[2] = 0xFE;
                        serverSocket.Send(state, true);
                        break;
                            
                }
                
                return;
            }
            
            // lange Kommandos ...
            
            // Schreibe-Telegramm von Client erhalten
            if (rxData.Length == 16393 && rxData[0] == 0x40 && rxData[1] == 0x07)
            {
                // A wrong command byte gets no reply; the telegram is dropped and receiving
                // restarts.
                if (rxData[2] != 0x10)          // Kommando prüfen!
                {
                    serverSocket.StartReceiving(state);
                    return;
                }

                LogFile.LogString("Obelisk-Daten schreiben an pyhsikalische Adresse " +
                    EibHelper.UShortToAdressString
                    (EibHelper.PhysAdrByteArrayToUshort(rxData[6], rxData[7], rxData[8])) +
                    " soll gestartet werden ...");

                // Prüfen, ob man Write-SM überhaupt starten kann laut Status:
                
                // Falcon nicht geladen?
                byte errorReason = 0x00;
                
                // Checks run in this order and the first match sets the code: 0x03 Falcon missing,
                // 0x01 write running, 0x02 read running. Later steps can set 0x04 when building
                // ObeliskData fails and 0x05 when Start throws.
                if (falcon == null || !falcon.AssemblyLoaded)
                {
                    LogFile.LogString("Kann nicht starten. Falcon-Assembly nicht geladen.");
                    errorReason = 0x03;
                }
                // Schreiben läuft schon?
                else if (smDataWrite.IsActive)            
                {
                    LogFile.LogString("Kann nicht starten. Schreiben läuft schon.");
                    errorReason = 0x01;
                }
                // Lesen läuft schon?
                else if (smDataRead.IsActive)
                {
                    LogFile.LogString("Kann nicht starten. Lesen läuft schon.");
                    errorReason = 0x02;
                }

                if (errorReason == 0x00)
                {
                    // per Definition weitere 16384 Bytes mit Daten vom Client übergeben!!!

                    byte[] sendBytes = new byte[16384];

                    // Copies rxData[9] to rxData[16392] into sendBytes.
                    int z = 0;
                    int dataStart = 9;        // Start der übermittelten Daten
                    for (int i = 0; i < 16384; i++)
                    {
                        sendBytes[z++] = rxData[dataStart++];
                    }

                    ObeliskData data = null;
                    try
                    {
                        // Example repeat time: bytes 4-5 = 0x01,0xF4 give (1 << 8) | 0xF4 = 500.
                        data = new ObeliskData(
                            rxData[3],              // Normal oder Broadcast-Message-Flag
                            new byte[] { rxData[6], rxData[7], rxData[8] },        // Zieladresse: Pysikalische Adresse des Obelisk-Adt
                            sendBytes,              // Datenbuffer
                            (ushort)((rxData[4] << 8) | rxData[5]));        // Wiederholungszeit

                        try
                        {
                            smDataWrite.Start(data);
                            LogFile.LogString("State-Machine \"Daten schreiben\" wurde gestartet.");
                        }
                        catch (Exception e)
                        {
                            LogFile.LogString("Kann nicht starten. Fehler beim Starten der Write-State-Machine: " + e.Message);
                            errorReason = 0x05;
                        }

                        
                    }
                    catch (Exception e)
                    {
                        LogFile.LogString("Kann nicht starten. Fehler beim Zusammenstellen der Obelisk-Daten: " + e.Message);
                        errorReason = 0x04;
                    }
                }

                // Rückmeldung an Client, ob soweit alles geklappt hatt ....
                state.txBuffer = new byte[4];
                // The reply is always 4 bytes: length 2, the echoed command 0x10, then
                // errorReason, where 0x00 means the write machine was started.
                state.txBuffer[0] = 0x00;
                state.txBuffer[1] = 0x02;
                state.txBuffer[2] = 0x10;
                state.txBuffer[3] = errorReason;
                serverSocket.Send(state, true);
                
                return;
            }

            // Lese-Telegramm von Client erhalten
            if (rxData.Length == 9 && rxData[0] == 0x00 && rxData[1] == 0x07)
            {
                if (rxData[2] != 0x20)          // Kommando prüfen!
                {
                    serverSocket.StartReceiving(state);
                    return;
                }

                LogFile.LogString("Obelisk-Daten lesen von pyhsikalische Adresse " +
                    EibHelper.UShortToAdressString
                    (EibHelper.PhysAdrByteArrayToUshort(rxData[6], rxData[7], rxData[8])) +
                    " soll gestartet werden ...");

                // Prüfen, ob man Lese-SM überhaupt starten kann laut Status:

                // Falcon nicht geladen?
                byte errorReason = 0x00;

                if (falcon == null || !falcon.AssemblyLoaded)
                {
                    LogFile.LogString("Kann nicht starten. Falcon-Assembly nicht geladen.");
                    errorReason = 0x03;
                }
                    // Schreiben läuft schon?
                else if (smDataWrite.IsActive)
                {
                    LogFile.LogString("Kann nicht starten. Schreiben läuft schon.");
                    errorReason = 0x01;
                }
                    // Lesen läuft schon?
                else if (smDataRead.IsActive)
                {
                    LogFile.LogString("Kann nicht starten. Lesen läuft schon.");
                    errorReason = 0x02;
                }

                if (errorReason == 0x00)
                {
                    // An exception from either the ObeliskData constructor or Start gives code
                    // 0x04 here, whereas the write path reports these two failures as 0x04 and
                    // 0x05.
                    try
                    {
                        // dataLastRead soll gelesene Daten aufnehmen ...
                        dataLastRead = new ObeliskData(
                            rxData[3],              // Normal oder Broadcast-Message-Flag
                            new byte[] { rxData[6], rxData[7], rxData[8] },        // Zieladresse: Pysikalische Adresse des Obelisk-Adt
                            (ushort)((rxData[4] << 8) | rxData[5]));        // Wiederholungszeit

                        smDataRead.Start(dataLastRead);
                        LogFile.LogString("State-Machine \"Daten lesen\" wurde gestartet.");
                    }
                    catch (Exception e)
                    {
                        LogFile.LogString("Kann nicht starten. Fehler beim Starten der Read-State-Machine: " + e.Message);
                        errorReason = 0x04;
                    }
                    
                }

                // Rückmeldung an Client, ob soweit alles geklappt hatt ....
                state.txBuffer = new byte[4];
                state.txBuffer[0] = 0x00;
                state.txBuffer[1] = 0x02;
                // Same 4-byte reply shape as for a write, with the echoed command 0x20.
                state.txBuffer[2] = 0x20;
                state.txBuffer[3] = errorReason;
                serverSocket.Send(state, true);

                return;
            }
            #endregion Kommandos

            // unbekanntes Telegramm: weiter empfangen
            serverSocket.StartReceiving(state);
        }

        /// <summary>
        /// The client socket is shut before mreQuit is set; MainLoop then wakes from WaitOne and
        /// exits.
        /// </summary>
        private void CloseObeliskServer(StateObject state)
        {
            LogFile.LogString("Ende-Kennung vom Client empfangen. Server-Socket geschlossen und Shutdown-Flag gesetzt");

            serverSocket.Shutdown(state);

            mreQuit.Set();

        }

        #endregion


        #endregion

        #region Response auf Clientkommandos

        /// <summary>
        /// Reply of 5 bytes: length 3, command 0x00, a flags byte (bit 0 write active, bit 1 read
        /// active, e.g. both active give 0x03), and a Falcon error code cast to byte.
        /// </summary>
        private byte[] MakeStatusArray()
        {
            byte[] data = new byte[5];
            data[0] = 0x00;
            data[1] = 0x03;
            data[2] = 0x00;

            data[3] = 0x00;
            if (smDataWrite.IsActive)
                data[3] |= 0x01;
            if (smDataRead.IsActive)
                data[3] |= 0x02;

            if (falcon != null)
                data[4] = (byte)falcon.ErrorMessage;
            else
                data[4] = (byte)FalconErrorMessages.CouldNotLoadFalconAssembly;

            return data;
        }

        /// <summary>
        /// Passes the stored KNX connection settings by ref. They are saved back only when both the
        /// returned parameter string and the Guid are non-empty. Result byte 3: 0x00 means success,
        /// 0x02 a FalconException, and 0x01 any other exception.
        /// </summary>
        private byte[] ShowFalconConnectionManager()
        {
            string connectionParameters = Settings.Default.KnxConnectionParameters;
            Guid connectionGuid = Settings.Default.KnxConnectionGuid;


            byte[] data = new byte[4];
            data[0] = 0x00;
            data[1] = 0x02;
            data[2] = 0x01;

            try
            {
                // Falcon-Interface darf eigentlich gar nicht erstellt werden bei keinem vorhandenen IP-Device, da jedoch nötig ...
                falconApi.ShowConnectionManager(ref connectionParameters, ref connectionGuid, true);

                data[3] = 0x00;
                // ParameterString und Connection-Guid speichern
                if (!string.IsNullOrEmpty(connectionParameters) && connectionGuid != Guid.Empty)
                {
                    Settings.Default.KnxConnectionParameters = connectionParameters;
                    Settings.Default.KnxConnectionGuid = connectionGuid;
                    Settings.Default.Save();
                }
            }
            catch (FalconException feExc)
            {
                data[3] = 0x02;

            }
            catch (Exception exc)
            {
                data[3] = 0x01;

            }

            return data;
        }

        /// <summary>
        /// Reply of 5 bytes: length 3, command 0x02, then the major and minor version. Each of the
        /// first two parts of FalconVersion is lowercased, any 'v' is removed, and the result is
        /// converted to a byte, e.g. parts "V2" and "3" give 2 and 3. Parts that don't parse or
        /// exceed 255, and a missing Falcon, leave 0.
        /// </summary>
        private byte[] SendFalconVersion()
        {
            byte[] data = new byte[5];
            data[0] = 0x00;
            data[1] = 0x03;
            data[2] = 0x02;

            if (falcon != null && falcon.AssemblyLoaded)
            {
                string version = falcon.FalconVersion;
                string[] versionStr = StringHelper.GetStringParts(version, '.');
                if (versionStr != null)
                {
                    if (versionStr.Length > 0)
                    {
                        try
                        {
                            string Main = versionStr[0].ToLower().Replace("v", "");
                            data[3] = Convert.ToByte(Main);
                        }
                        catch (Exception)
                        {
                            data[3] = 0x00;
                        }
                    }

                    if (versionStr.Length > 1)
                    {
                        try
                        {
                            string Sub = versionStr[1].ToLower().Replace("v", "");
                            data[4] = Convert.ToByte(Sub);
                        }
                        catch (Exception)
                        {
                            data[4] = 0x00;
                        }

                    }
                }
            }
            return data;
        }


        /// <summary>
        /// Reply of 8 bytes: length 6, command 0x11, the write machine's state as a ushort in bytes
        /// 3-4, BytesTransmitted in bytes 5-6, and GetStatus in byte 7.
        /// </summary>
        private byte[] MakeStatusSMSendData()
        {
            byte[] data = new byte[8];
            data[0] = 0x00;
            data[1] = 0x06;
            data[2] = 0x11;

            ConversionHelper.UInt16ToHiLo((ushort)smDataWrite.State, out data[3], out data[4]);
            ConversionHelper.UInt16ToHiLo(smDataWrite.BytesTransmitted, out data[5], out data[6]);
            data[7] = smDataWrite.GetStatus();

            return data;
        }

        /// <summary>
        /// Same 8-byte layout as the write status, with command 0x21 and BytesRead in bytes 5-6.
        /// </summary>
        private byte[] MakeStatusSMReadData()
        {
            byte[] data = new byte[8];
            data[0] = 0x00;
            data[1] = 0x06;
            data[2] = 0x21;

            ConversionHelper.UInt16ToHiLo((ushort)smDataRead.State, out data[3], out data[4]);
            ConversionHelper.UInt16ToHiLo(smDataRead.BytesRead, out data[5], out data[6]);
            data[7] = smDataRead.GetStatus();

            return data;
        }

        /// <summary>
        /// Without data, the reply is {0x00,0x01,0x35}; byte 0 keeps its default 0. With data, the
        /// reply is header 0x40 0x01 (16385) plus 0x34 plus the data. That fixed header matches the
        /// real length only for 16384 data bytes, giving 16387 bytes in all.
        /// </summary>
        private byte[] GetLastReadData()
        {
            if (dataLastRead == null || dataLastRead.data == null || dataLastRead.data.Length == 0)
            {
                // Leere Antwort, wenn keine Daten vorliegen
                byte[] error = new byte[3];
                error[1] = 0x01;
                error[2] = 0x35;
                return error;
            }

            byte[] data = new byte[dataLastRead.data.Length + 3];
            data[0] = 0x40;
            data[1] = 0x01;
            data[2] = 0x34;

            for (int i = 0; i < dataLastRead.data.Length; i++)
                    data[3 + i] = dataLastRead.data[i];

            return data;
        }

        #endregion


        private bool UnitTest()
        {
            falconApi.OpenPropertyConnectionless("3.3.3");
            falconApi.BeginPropertyValueWriteAsync(128, PropertyTypes.PT_UNSIGNED_CHAR, (byte)0xAA, new AsyncCallback(AsyncFinished));

            while (!quit)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            falconApi.ClosePropertyAccess();

            return true;
        }

        private bool quit = false;
        private void AsyncFinished(IAsyncResult result)
        {
            PropertyData data = result.AsyncState as PropertyData;
            
            MessageBox.Show(data.success.ToString());
            quit = true;
        }
    }
}
