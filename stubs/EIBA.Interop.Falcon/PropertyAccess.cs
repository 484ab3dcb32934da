// Stand-in for the Falcon KNX driver's property access, with only the members that
// ObeliskServer calls. It reads and writes the properties of the in-memory device at the
// connection's target address (Device.cs).
using System;

namespace EIBA.Interop.Falcon
{
    public interface IPropertyAccess
    {
        IConnection Connection { get; set; }

        int MaxRetries { get; set; }

        object Read(int objectIndex, int propertyId, object type, int startIndex, int count);

        void Write(int objectIndex, int propertyId, object type, int startIndex, int count, string data, bool confirmed);
    }

    public class PropertyAccessClass : IPropertyAccess
    {
        public IConnection Connection { get; set; }

        public int MaxRetries { get; set; }

        public object Read(int objectIndex, int propertyId, object type, int startIndex, int count)
        {
            return OpenDevice(objectIndex).Read(propertyId, startIndex);
        }

        /// <summary>
        /// data is the text "0x0A 0xFF" that the caller makes of its bytes.
        /// </summary>
        public void Write(int objectIndex, int propertyId, object type, int startIndex, int count, string data, bool confirmed)
        {
            string[] parts = data.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] bytes = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                bytes[i] = Convert.ToByte(parts[i], 16);
            }
            OpenDevice(objectIndex).Write(propertyId, startIndex, bytes);
        }

        private Device OpenDevice(int objectIndex)
        {
            ConnectionObjectClass connection = Connection as ConnectionObjectClass;
            if (connection == null || !connection.IsOpen)
            {
                throw new InvalidOperationException("Connection not opened");
            }
            if (objectIndex != Device.ObjectIndex)
            {
                throw new ArgumentException("Object " + objectIndex + " not present");
            }
            return Device.At(connection.TargetAddress);
        }
    }
}
