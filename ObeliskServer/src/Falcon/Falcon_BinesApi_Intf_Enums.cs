using System;

namespace ObeliskServer.Falcon
{
    /// <summary>
    /// Possible property types. The semical of a property.
    /// </summary>
    public enum PropertyTypes
    {
        /// <summary>
        /// Undefined
        /// </summary>
        PT_UNDEFINED = -1,
        /// <summary>
        /// Controlword
        /// </summary>
        PT_CONTROL,
        /// <summary>
        /// Char
        /// </summary>
        PT_CHAR,
        /// <summary>
        /// Unsigned Char
        /// </summary>
        PT_UNSIGNED_CHAR,
        /// <summary>
        /// Int16
        /// </summary>
        PT_INT,
        /// <summary>
        /// Unsigned Int16
        /// </summary>
        PT_UNSIGNED_INT,
        /// <summary>
        /// 2-Byte EINA floating point
        /// </summary>
        PT_EIB_FLOAT,
        /// <summary>
        /// Datetype
        /// </summary>
        PT_DATE,
        /// <summary>
        /// Timetype
        /// </summary>
        PT_TIME,
        /// <summary>
        /// Int32
        /// </summary>
        PT_LONG,
        /// <summary>
        /// Unsigned Int32
        /// </summary>
        PT_UNSIGNED_LONG,
        /// <summary>
        /// 4-Byte EINA floating piont
        /// </summary>
        PT_FLOAT,
        /// <summary>
        /// 64 Bit long IEEE floating type
        /// </summary>
        PT_DOUBLE,
        /// <summary>
        /// Byte array
        /// </summary>
        PT_CHAR_BLOCK,
        /// <summary>
        /// Polling group adress table
        /// </summary>
        PT_POLL_GROUP_SETTINGS,
        /// <summary>
        /// Constant lenght String with 14 chars + \0 (15 bytes long)
        /// </summary>
        PT_SHORT_CHAR_BLOCK,
        /// <summary>
        /// Combined Date &amp; Time
        /// </summary>
        PT_DATE_TIME,
        /// <summary>
        /// Constant lenght String with 254 chars + \0 (255 bytes long)
        /// </summary>
        PT_VARIABLE_LENGTH,
        /// <summary>
        /// Generic types follow PT_VARIABLE_LENGTH. Their values depend on declaration order, so
        /// inserting members earlier shifts them.
        /// </summary>
        PT_GENERIC_01,
        PT_GENERIC_02,
        PT_GENERIC_03,
        PT_GENERIC_04,
        PT_GENERIC_05,
        PT_GENERIC_06,
        PT_GENERIC_07,
        PT_GENERIC_08,
        PT_GENERIC_09,
        PT_GENERIC_10,
        PT_GENERIC_11,
        PT_GENERIC_12,
        PT_GENERIC_13,
        PT_GENERIC_14,
        PT_GENERIC_15,
        PT_GENERIC_16,
    }

    /// <summary>
    /// Possible Error/success Messages possible from the wrapper library
    /// </summary>
    public enum FalconErrorMessages
    {
        /// <summary>
        /// Undef is set explicitly to 0xff. Ok is 0, and the following entries are numbered 1, 2
        /// and 3.
        /// </summary>
        Undef = 0xff,

        Ok      = 0,         
        NoAccessToRegistryToReadFalconInstallationPath,
        FalconInstallationPathNotFoundInRegistry,
        CouldNotLoadFalconAssembly,
        
    }

    

}
