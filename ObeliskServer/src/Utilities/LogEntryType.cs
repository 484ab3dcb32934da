namespace ObeliskServer.Utilities
{
    /// <summary>
    /// Entry type of a logentry 
    /// </summary>
    public enum LogEntryType
    {
        /// <summary>
        /// Log entry by the application, exceptions or standard entries
        /// </summary>
        Application = 1,
        /// <summary>
        /// Logentry by the TCP Ip Server or Sockets
        /// </summary>
        Socket = 2,
        /// <summary>
        /// Log entry by an operation on the Falcon bines object
        /// </summary>
        Property = 3,
        /// <summary>
        /// Log entry by the Falcon instance
        /// </summary>
        Falcon = 4
    }
}
