/*
 * Describes one transfer job: a device's physical address packed into a ushort, an optional
 * 16384-byte data block, flags and the pause between property accesses. The constructors with
 * parameters check the address and data, set errorCode and throw before any field is filled. They
 * then store the values and route the interval through PropertyInterval so its fallback rules
 * apply.
 */
using System;
using System.Collections.Generic;
using DotNetUtilities.Helpers;

namespace ObeliskServer
{
    public class ObeliskData
    {



        public ushort physicalAdress { get; set; } //Adresse des DG

        public byte[] data { get; set; }

        public ObeliskDataErrors errorCode { get; private set; }

        public int flags { get; set; }
        /// <summary>
        /// Public backing field; assigning it directly skips the fallback rules of
        /// PropertyInterval.
        /// </summary>
        public int propertyInterval; 
        public int PropertyInterval
        {
            get { return propertyInterval; }
            // Positive values are kept; zero or negative take the configured default if that is
            // positive, else 50, e.g. -5 with a default of 0 gives 50.
            set
            {
                if (value > 0)
                {
                    propertyInterval = value;
                    
                }
                else if (Properties.Settings.Default.DefaultIntervalProperties > 0)
                {
                    propertyInterval = Properties.Settings.Default.DefaultIntervalProperties;
                }
                else
                {
                    propertyInterval = 50; 
                }
            }

        }

        public ObeliskData()
        {

        }
        /// <summary>
        /// Needs exactly three address bytes and exactly 16384 data bytes; errorCode is set just
        /// before each throw.
        /// </summary>
        public ObeliskData(byte Flags, IList<byte> ByteAdressArray, byte[] Data,int TimeBetweenProperties)
        {
            if (ByteAdressArray == null || ByteAdressArray.Count != 3)
            {
                errorCode = ObeliskDataErrors.InvalidPhysicalAdress;
                throw new Exception("Physikalische Adresse ist ungültig");
            }
            if (Data == null || Data.Length != 16384)
            {
                errorCode = ObeliskDataErrors.InvalidData;
                throw new Exception("Ungültige Daten");
            }
            flags = Flags; 
            physicalAdress = EibHelper.PhysAdrByteArrayToUshort(ByteAdressArray);
            // Zero becomes 1 so the setter keeps it instead of substituting the default; negative
            // values still fall back.
            if (TimeBetweenProperties == 0)
            {
                TimeBetweenProperties = 1; 
            }
            PropertyInterval = TimeBetweenProperties;

            data = Data;

        }
        /// <summary>
        /// Same address check and interval handling as above, for a job that carries no data block.
        /// </summary>
        public ObeliskData(byte Flags , IList<byte> ByteAdressArray, int TimeBetweenProperties)
        {
            if (ByteAdressArray == null || ByteAdressArray.Count != 3)
            {
                errorCode = ObeliskDataErrors.InvalidPhysicalAdress;
                throw new Exception("Physikalische Adresse ist ungültig");
            }
            flags = Flags; 
            physicalAdress = EibHelper.PhysAdrByteArrayToUshort(ByteAdressArray);
            
            if (TimeBetweenProperties == 0)
            {
                TimeBetweenProperties = 1;

            }
            PropertyInterval = TimeBetweenProperties;

            data = null; 

        }



    }
}
