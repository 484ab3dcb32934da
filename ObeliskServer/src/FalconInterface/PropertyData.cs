namespace ObeliskServer.FalconInterface {
    using Falcon;

    /// <summary>
    /// Datastructure for property read and write process
    /// </summary>
    public class PropertyData {
        public PropertyTypes type;          // external address type
        public bool write;                  // If true: write operation

        public byte[] returnData;           // Data returned on read operation
        public byte[] writeData;            // Data send in write operation

        public bool finished;               // If true: Finished read/write data operation
        public bool success;                // If true: Read/Write operation success

        /// <summary>
        /// -1 means no property has been chosen yet.
        /// </summary>
        public int propertyId = -1;         // Method parameter
        /// <summary>
        /// Timeout in milliseconds for a single property request.
        /// </summary>
        public int timeoutTime = 200;       // Method parameter

        public int objectNumber = 5;        // Method parameter: during usage value not changed
        public int count = 1;               // Method parameter: during usage value not changed
        /// <summary>
        /// Property element index. It defaults to 1 because indexes start at 1.
        /// </summary>
        public int index = 1;               // value change during usage
    }
}
