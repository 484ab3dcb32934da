namespace ObeliskServer
{
    /// <summary>
    /// Defines the possible Errorcodes for a obelisk erad action
    /// </summary>
    public enum ErrorCodesRead
    {
        /// <summary>
        /// No error occured
        /// </summary>
        None = 0,

        /// <summary>
        /// No access to the obelisk bines object
        /// </summary>
        NoPropertyAccess = 1,

        /// <summary>
        /// The device couldn't switch to the the lan mode
        /// </summary>
        NotAbleToEnterLanMode = 2,

        /// <summary>
        /// Wrong response from the datablock
        /// </summary>
        WrongDataReceived
    }

    
    /// <summary>
    /// Defines the possible Errorcodes for a obelisk eqrite action
    /// </summary>
    public enum ErrorCodesWrite
    {
        /// <summary>
        /// No error occured
        /// </summary>
        None = 0,

        /// <summary>
        /// No access to the obelisk bines object
        /// </summary>
        NoPropertyAccess = 1,

        /// <summary>
        /// The device couldn't switch to the the lan mode
        /// </summary>
        NotAbleToEnterLanMode = 2,

        /// <summary>
        /// The device couldn't switch to the the idle mode
        /// </summary>
        NotAbleToEnterIdle = 3,

        /// <summary>
        /// An error accured while transmitting a datablock
        /// </summary>
        TransmittingErrorAtDatablock = 4,

        /// <summary>
        /// Codes 5 to 7 have no description here.
        /// </summary>
        ErrorWritingSpecialCommand = 5,

        ErrorSendEndIdentifier = 6,

        ErrorTimeoutSendEndIdentifier = 7,

        
    }

    /// <summary>
    /// Defines the possible data errors
    /// </summary>
    public enum ObeliskDataErrors
    {
        /// <summary>
        /// No error
        /// </summary>
        None = 0,

        /// <summary>
        /// The physical adress is wrong at the received data block
        /// </summary>
        InvalidPhysicalAdress,
        /// <summary>
        /// Invalid data received
        /// </summary>
        InvalidData
    }

}
