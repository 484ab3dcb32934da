namespace ObeliskServer.Sockets
{
    /// <summary>
    /// Defines the possible states of the tcp/ip server
    /// </summary>
    public enum ServerStates
    {
        /// <summary>
        /// Undefined
        /// </summary>
        Undefined = 0,
        /// <summary>
        /// Server listening for incoming connections
        /// </summary>
        Listening = 1,
        /// <summary>
        /// One obelisk client connected
        /// </summary>
        ClientConnected = 2,
        /// <summary>
        /// A client was connected, but the connection was killed
        /// </summary>
        Disconnected = 3
    }

    /// <summary>
    /// Defines the possible activ steps of a end user request
    /// </summary>
    public enum ServerAction
    {
        /// <summary>
        /// Undefined
        /// </summary>
        Undefined       = 0,
        /// <summary>
        /// Server idles waiting request from the client
        /// </summary>
        Idle            = 1,
        /// <summary>
        /// Server sending a request to the obelisk (i.e write value to offset) request
        /// </summary>
        Sending         = 2,
        /// <summary>
        /// Server reading the response of a obelisk operation ( i.ereading a float)
        /// </summary>
        Receiving       = 3
    }
}
