using System.Net.Sockets;

namespace ObeliskServer.Sockets
{
    /// <summary>
    /// Allgemein gültige Klasse zum Speichern der Sendedaten und der Instanz des Sockets
    /// </summary>
    public class StateObject
    {
        /// <summary>
        /// Size of rxBuffer, so a single receive into it yields at most 17408 bytes.
        /// </summary>
        public const int RxBufferSize = 17408;              // max. Bytes pro Paket

        public Socket workSocket = null;                    // verwendeter Socket
        public byte[] rxBuffer = new byte[RxBufferSize];           // Empfangsbuffer
        public byte[] txBuffer = null;
        public int bytesReceived = 0;
        public int bytesSent = 0;
    }
}
