using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;

using DotNetUtilities.EventArgsClasses;
using DotNetUtilities.Helpers;


using ObeliskServer.Utilities;

namespace ObeliskServer.Sockets
{
    public class SocketServer
    {
        #region Public Events

        /// <summary>
        /// Client hat sich verbunden und warte auf Datensendung
        /// </summary>
        public event EventHandler<MyEventArgsObject> ClientConnected;

        /// <summary>
        /// Serverdaten wurden empfangen
        /// </summary>
        public event EventHandler<MyEventArgsObject> DataReceived;

        /// <summary>
        /// Serverdaten wurden gesendet 
        /// </summary>
        public event EventHandler<MyEventArgsObject> DataSent;

        /// <summary>
        /// Timeout ohne Empfangsmeldung nach dem Senden
        /// </summary>
        public event EventHandler<MyEventArgsObject> DataSentTimeout;
        
        #endregion

        #region Fields

        /// <summary>
        /// Event bei Timeout des Server-Sockets
        /// </summary>
        private System.Timers.Timer timeoutTimer;

        private StateObject actualStateObj;

        /// <summary>
        /// Aktueller Status des Servers
        /// </summary>
        private ServerStates serverState = ServerStates.Disconnected;
        
        /// <summary>
        /// Wurde stateSocket mit ServerAction.Receiving belegt, wenn true
        /// </summary>
        private bool receiveAfterSend = false;

        /// <summary>
        /// Statuswert letzte Aktion des Servers
        /// </summary>
        private ServerAction actualAction = ServerAction.Idle;

        #endregion

        #region Properties

        public ServerStates ServerState
        {
            get { return serverState; }
        }

        public StateObject ActualStateObject
        {
            get { return actualStateObj; }
        }


        #endregion

        #region Constructors

        public SocketServer()
        {
            this.timeoutTimer = new System.Timers.Timer();
            this.timeoutTimer.AutoReset = false;
            this.timeoutTimer.Stop();
            this.timeoutTimer.Elapsed += new ElapsedEventHandler(timeoutTimer_Elapsed);
        }

       
        
        #endregion

        #region Methods

        #region Client-Accept

        /// <summary>
        /// Art listening der IPV4-Adresse an je localhost
        /// </summary>
        /// <param name="port"></param>
        public void StartListening(int port)
        {

            // Setup für listener o.ä ..
            IPHostEntry ipHostInfo = Dns.GetHostEntry("localhost");
            if (ipHostInfo == null)
            {
                LogFile.LogString("Dns.GetHostEntry(\"localhost\") - Keine HostInfo erhalten", LogEntryType.Socket);
                throw new Exception("Dns.GetHostEntry(\"localhost\") - Keine HostInfo erhalten");
            }

              // Nur zur Fehlerabdeckung erst alle IP-Adressen durchprobieren, dann den ersten IPV4-Eintrag verwenden
              bool foundValidBind = false;

              foreach (IPAddress ipAddress in ipHostInfo.AddressList)
              {
                  if (ipAddress.AddressFamily != AddressFamily.InterNetworkV6)      // nur IPV4!!!!
                  {
                      IPEndPoint localEndPoint = new IPEndPoint(ipAddress, port);
                      Socket listener = null;

                      try
                      {
                          listener = new Socket(localEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                          
                          // Bind the socket to the local endpoint and
                          // listen for incoming connections.
                          listener.Bind(localEndPoint);
                          listener.Listen(5);

                          serverState = ServerStates.Listening;
                          LogFile.LogString("Socket startet listening auf Port " + port.ToString() + " IP-Adresse " + ipAddress.ToString(), LogEntryType.Socket);
                          listener.BeginAccept(AcceptCallback, listener);
                          foundValidBind = true;
                      }
                      catch (Exception e)
                      {
                          if (listener != null)
                          {
                              listener.Close();
                          }
                          foundValidBind = false;
                          continue;
                      }

                      break;
                  }

              }
              if (!foundValidBind)
              {
                  LogFile.LogString("Fehler beim Öffnen des Listeners. Kann Socket nicht erstellen", LogEntryType.Socket);
                  throw new Exception("Fehler beim Öffnen des Listeners. Kann Socket nicht erstellen");
              }
              
        }


        /// <summary>
        /// Client hat sich verbunden
        /// </summary>
        /// <param name="ar"></param>
        private void AcceptCallback(IAsyncResult ar)
        {
            Socket listener = (Socket)ar.AsyncState;
            Socket handler = listener.EndAccept(ar);

            // Weitere Clients annehmen, z.B. nach dem Trennen dieses Clients
            listener.BeginAccept(AcceptCallback, listener);

            StateObject stateObj = new StateObject();
            stateObj.workSocket = handler;
            actualStateObj = stateObj;

            serverState = ServerStates.ClientConnected;

            // Prozess an Applikation reporten
            MyEventArgsObject.FireEvent(ClientConnected, this, stateObj);

            LogFile.LogString("Ein Client hat sich verbunden", LogEntryType.Socket);
        }
        #endregion


        #region Receiving

        /// <summary>
        /// Serveraufruf zum Empfang von Client
        /// </summary>
        /// <param name="State"></param>
        /// <returns></returns>
        public bool StartReceiving(StateObject State)
        {
            // ist der Server im Connected-State?
            if (State == null || State.workSocket == null || !State.workSocket.Connected)
                return false;

            actualAction = ServerAction.Receiving;
            State.bytesReceived = 0;

            // empfange Daten vom Client (mit Callback)
            State.workSocket.BeginReceive(State.rxBuffer, 0, StateObject.RxBufferSize,
                SocketFlags.None, ReadCallback, State);
           
            return true;
        }

        /// <summary>
        /// Empfangs-Callback
        /// </summary>
        /// <param name="ar"></param>
        private void ReadCallback(IAsyncResult ar)
        {
            actualAction = ServerAction.Idle;

            // Empfange Daten vom Client
            try
            {
                

                // Retrieve the state object and the handler socket
                // from the asynchronous state object.
                StateObject state = (StateObject)ar.AsyncState;
                Socket handler = state.workSocket;
                actualStateObj = state;

                int bytesReceived = handler.EndReceive(ar);

                if (bytesReceived > 0)
                {
                    state.bytesReceived += bytesReceived;

                    // Telegramm vollständig (Länge im Header + 2) oder Puffer voll?
                    if ((state.bytesReceived >= 2 && state.bytesReceived >= ConversionHelper.HiLoToInt(state.rxBuffer[0], state.rxBuffer[1]) + 2)
                        || state.bytesReceived >= StateObject.RxBufferSize)
                    {
                        MyEventArgsObject.FireEvent(DataReceived, this, state);
                    }
                    else
                    {
                        // Rest des Telegramms hinter den bereits empfangenen Bytes empfangen
                        handler.BeginReceive(state.rxBuffer, state.bytesReceived, StateObject.RxBufferSize - state.bytesReceived,
                            SocketFlags.None, ReadCallback, state);
                    }
                }
                else
                {
                    LogFile.LogString("Der Client hat die Verbindung getrennt", LogEntryType.Socket);
                    Shutdown(state);
                }
            }
            catch (SocketException e)
            {
                LogFile.LogString("Fehler beim Empfang vom Client, Verbindung wird geschlossen: " + e.Message, LogEntryType.Socket);
                Shutdown((StateObject)ar.AsyncState);
            }
            catch (Exception e)
            {
               
            }
        }
        #endregion

        #region Sending

        /// <summary>
        /// Callback und Generic to allow sending and receiving/sending ...
        /// </summary>
        /// <param name="State"></param>
        public bool Send(StateObject State, bool ReceiveAfterSend)
        {
            // ist der Server im Connected-State?
            // ist der Send-Buffer nicht leer?
            if (State == null || State.workSocket == null || !State.workSocket.Connected)
                return false;

            // 1 Sek Timeoutcheck einrichten
            timeoutTimer.Interval = 1000;
            timeoutTimer.Start();

            // ggf. Receive im Callback starten?
            receiveAfterSend = ReceiveAfterSend;

            // nächste Aktion ist Senden
            actualAction = ServerAction.Sending;

            // starte asyncret Send ...
            State.workSocket.BeginSend(State.txBuffer, 0, State.txBuffer.Length, 0,
                new AsyncCallback(SendCallback), State);

            return true;
        }

        /// <summary>
        /// Callback of Send
        /// </summary>
        /// <param name="ar"></param>
        private void SendCallback(IAsyncResult ar)
        {
            actualAction = ServerAction.Idle;

            StateObject state = null;

            // Server hat die Daten vom Slave empfangen ...
            try
            {
                // Empfange die Daten vom remote Device
                state = (StateObject)ar.AsyncState;
                Socket handler = state.workSocket;
                actualStateObj = state;

                // beende den Senden
                int bytesSent = handler.EndSend(ar);
                state.bytesSent = bytesSent;

                // Prozess an Applikation reporten
                MyEventArgsObject.FireEvent(DataSent, this, state);
            }
            catch (SocketException e)
            {
                LogFile.LogString("Fehler beim Senden an den Client, Verbindung wird geschlossen: " + e.Message, LogEntryType.Socket);
                Shutdown(state);
            }
            catch (Exception e)
            {

            }
            finally
            {
                // beende den Timeout für NichtReceive nach Send ...
                timeoutTimer.Stop();
                
                // Evtl. einen Empfang starten ...
                if (receiveAfterSend && state != null)
                {
                    StartReceiving(state);
                }
                
            }
        }

        #endregion

        /// <summary>
        /// Socket schließen
        /// </summary>
        /// <returns></returns>
        public bool Shutdown(StateObject State)
        {
            if (State == null || State.workSocket == null)
                return false;

            try
            {
                State.workSocket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
                // Verbindung schon getrennt: trotzdem schließen
            }
            State.workSocket.Close();
            actualStateObj = null;
            serverState = ServerStates.Disconnected;
            return true;

        }



        /// <summary>
        /// Timeout für Empfang nach versendeten Daten überprüfen ...
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void timeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (actualAction == ServerAction.Sending)
            {
                // timeout des sendens aufgetreten ....
                LogFile.LogString("Timeout beim Senden an den Client", LogEntryType.Socket);
                MyEventArgsObject.FireEvent(DataSentTimeout, this, null);
            }

        }

        #endregion
    }
}
