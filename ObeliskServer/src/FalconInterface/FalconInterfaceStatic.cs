/*
 * Wraps the Falcon interop library for reading and writing KNX device properties over a LAN
 * tunnel. The constructor checks that the library works by creating and disposing a licensed
 * connection, then records the version of the loaded "eiba.interop.falcon" assembly. After that,
 * one property-access session at a time is kept in propertyAccess. OpenPropertyConnectionless
 * creates it, PropertyValueRead and PropertyValueWrite need it open, and ClosePropertyAccess logs
 * off and releases the COM object. Failures are wrapped in FalconException together with a label
 * naming the method, so callers see one exception type.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Reflection;
using System.Runtime.InteropServices;

using EIBA.Interop.Falcon;

using ObeliskServer.Falcon;
using ObeliskServer.Utilities;

using DotNetUtilities.Helpers;

namespace ObeliskServer.FalconInterface
{
    // This class provides functions to interface to the 
    // EIBA Falcon Library "Interop.Falcon.dll".
    // See "FalconApi.cs" description for details.
    public class FalconInterfaceStatic : IFalcon
    {
        /// <summary>
        /// Set to true only at the end of a successful constructor, and every failing path throws,
        /// so any constructed instance reports true.
        /// </summary>
        protected bool assemblyLoaded;
        public bool AssemblyLoaded
        {
            get { return this.assemblyLoaded; }
        }

        /// <summary>
        /// Stays null if no loaded assembly name matches, and is then logged as an empty version.
        /// </summary>
        protected string falconVersion;
        public string FalconVersion
        {
            get { return this.falconVersion; }
        }

        /// <summary>
        /// Undef until the constructor finishes. Ok after success, CouldNotLoadFalconAssembly on
        /// failure.
        /// </summary>
        protected FalconErrorMessages errorMessage = FalconErrorMessages.Undef;
        public FalconErrorMessages ErrorMessage
        {
            get { return this.errorMessage; }
        }


        /// <summary>
        /// The single open session, or null when none is open. Every read and write checks this
        /// field first, and ReleasePropertyAccess sets it back to null.
        /// </summary>
        protected IPropertyAccess propertyAccess;


        // Ctor.
        public FalconInterfaceStatic()
        {         
            // Creating a connection object is the actual installation check. If the COM class or
            // its licence is missing, this throws before any version lookup is done.
            try 
            {
                // Check if Falcon Library is installed
                using (AutoDisposeConnectionObject c = this.CreateAutoConnectionObject()) { }

                // take first version which contains a "EIBA.Interop.Falcon"
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                if(assemblies == null)
                {
                    throw new Exception("Keine Assemblyies vorhanden");
                }
                // Every matching assembly overwrites the version, so the last one in load order
                // wins.
                foreach (Assembly assembly in assemblies)
                {
                    // The match is a case-insensitive substring test on the full name, which also
                    // includes version, culture and key token.
                    if (assembly.FullName.ToLower().Contains("eiba.interop.falcon"))
                    {
                        falconVersion = assembly.GetName().Version.ToString();
                    }
                }

                // Everything is O.K. if we reach this point :)
                assemblyLoaded = true;
                errorMessage = FalconErrorMessages.Ok;

                LogFile.LogString("Falcon Assembly loaded - Version: " + this.falconVersion, LogEntryType.Falcon);
            }
            catch(FalconException tEx)
            {
                // A FalconException raised by CreateAutoConnectionObject only gets this label
                // added to its call stack. Because this catch comes first, it is not wrapped again
                // by the general catch below.
                tEx.AddToCallStack("FalconInterfaceStatic (Ctor)");
                throw tEx;
            }
            catch(Exception Ex) 
            { 
                falconVersion = "";
                assemblyLoaded = false;
                errorMessage = FalconErrorMessages.CouldNotLoadFalconAssembly;
                
                // Any other failure, such as the assembly scan, becomes a new FalconException with
                // the original as its inner exception.
                throw new FalconException("Falcon Assembly could not be loaded", 
                                           Ex, new string[] { "FalconInterfaceStatic (Ctor)" });
            } 
        }


        // Create new AutoDisposeConnectionObject
        protected AutoDisposeConnectionObject CreateAutoConnectionObject()
        {
            try
            {
                // Empty strings are passed as both licence arguments. The result goes into
                // AutoDisposeConnectionObject, so a using block releases it.
                IConnection connectionObject = ConnectionObjectFactory.CreateLicensedConnectionObject("", "");
                return new AutoDisposeConnectionObject(connectionObject);
            }
            catch (Exception Ex) 
            {
                throw new FalconException("Cannot create AutoDisposeConnectionObject.", 
                                        Ex, new string[] { "FalconInterfaceStatic - CreateAutoConnectionObject", });
            }
        }


        // Create new ManualDisposeConnectionObject
        protected IConnectionCustom CreateManualConnectionObject()
        {
            try
            {
                // Unlike the auto variant, this object is returned unwrapped. The caller owns it
                // and must bind it to a property access, as OpenPropertyConnectionless does.
                IConnectionCustom connectionObject = new ConnectionObjectClass();
                return connectionObject;
            }
            catch(Exception Ex) 
            {
                throw new FalconException("Cannot create ManualDisposeConnectionObject.", 
                                         Ex, new string[] { "FalconInterfaceStatic - CreateManualConnectionObject" });
            }
        }



        /// <summary>
        /// Logs off from the device and releases the COM object of the current session. Any
        /// exception is only written to the log, so closing never throws to the caller.
        /// </summary>
        protected void ReleasePropertyAccess()
        {
            try
            {
                if (this.propertyAccess != null)
                {
                    try
                    {
                        // The logoff comes before the release because the COM reference is no
                        // longer usable afterwards.
                        this.propertyAccess.Connection.Mode = ConnectionMode.LogoffFromDevice;
                    }
                    finally
                    {
                        // Released and cleared even when logoff fails; the catch below only
                        // logs. Callers can test propertyAccess for null.
                        Marshal.ReleaseComObject(this.propertyAccess);
                        this.propertyAccess = null;
                    }
                }
            }
            catch(Exception Ex) { LogFile.LogString("Exception beim Schließen des Property-Access: " + Ex.Message, LogEntryType.Falcon); }
        }


        // Start connection manager (to configure the KNXnet/IP driver)
        public void ShowConnectionManager(ref string conParams, ref Guid conGuid, bool allowEdit)
        {
            // The ref arguments are assigned only after GetConnection returns. On an exception
            // they keep the values the caller passed in. allowEdit is passed to the library as 1
            // or 0.
            try
            {
                // Open manager and get parameter
                IConnectionManager connectionManager = new ConnectionManagerClass();
                FalconConnection EcConn = connectionManager.GetConnection(conParams, allowEdit ? 1 : 0);
                conParams = EcConn.Parameters;           // return parameters
                conGuid = EcConn.guidEdi;                // return KnxNetIp-Driver-ID
            }
            catch (Exception Ex)
            {
                throw new FalconException("Cannot show Falcon Connection Manager", 
                                         Ex, new string[] { "FalconInterfaceStatic - ShowConnectionManager" });
            }
        }



        /// <summary>
        /// Opens a new session to the given physical address and replaces any open one. A Retries
        /// value of 0 or less leaves the library's MaxRetries unchanged. On any failure the session
        /// is released, so propertyAccess is null afterwards.
        /// </summary>
        public void OpenPropertyConnectionless(string DeviceAdress, int Retries = 0)
        {
            if (this.propertyAccess != null)
            {
                // The old session is logged off and released first, so two COM sessions never
                // exist at once.
                this.ReleasePropertyAccess();
            }

            try
            {
                // Convert physical adress (string) to ushort
                if (EibHelper.AdressStringToUShort(DeviceAdress) == 0)
                {
                    // An address that converts to 0 is rejected, whether it is malformed or
                    // literally address zero.
                    throw new Exception("Device adress invalid");
                }

                // Via Connection als Konfigurieren
                IConnectionCustom connectionObject = this.CreateManualConnectionObject();

                // Create PropertyAccess
                this.propertyAccess = new PropertyAccessClass();
                if (this.propertyAccess == null)
                {
                    throw new Exception();
                }
                // set retries
                if (Retries > 0)
                {
                    this.propertyAccess.MaxRetries = Retries;
                }


                // Konfigurieren mit Verbindungslos (Lan-Tunneling)
                connectionObject.Mode = ConnectionMode.LanTunnelConnection;                 // Verbindungslos
                // The address string is handed to the library as given. The check above only
                // rejects a result of 0.
                connectionObject.TargetAddress = DeviceAdress;                              // physische Adresse des Zielgeräts

                // Bind Connection to PropertyAccess
                this.propertyAccess.Connection = (IConnection)connectionObject;

                // open connection and get result
                string KnxNetParameters = Properties.Settings.Default.KnxConnectionParameters;
                Guid KnxNetIpGuid = Properties.Settings.Default.KnxConnectionGuid;
                // Guid.ToString() gives the form without braces, so the braces are added here.
                // Driver GUID and parameters come from application settings, which
                // ShowConnectionManager can provide.
                DeviceOpenError result = this.propertyAccess.Connection.Open2("{" + KnxNetIpGuid.ToString() + "}", KnxNetParameters);
                if (result != DeviceOpenError.ErrNoError)
                {
                    throw new Exception(result.ToString());
                }

                LogFile.LogString("Property-Access geöffnet. Adresse: " + DeviceAdress, LogEntryType.Falcon);
            }
            catch (Exception Ex) 
            {
                // Also runs for the invalid-address case, where nothing new was created yet. It
                // then only releases a session that is still open.
                this.ReleasePropertyAccess();
                throw new FalconException("Cannot open Property Access (Phys. Adress: " + DeviceAdress + ")", 
                                         Ex, new string[] { "FalconInterfacStatic - OpenPropertyConnectionless" });
            }
        }


        public void ClosePropertyAccess()
        {
            this.ReleasePropertyAccess();
        }


        // Read Value of a Property
        public void PropertyValueRead(int ObjectId,                         // ID of the Object. 0 = Device Object.
                                      int PropertyId,                       // ID of the Property (Dec)
                                      PropertyTypes PropertyType,           // Property Type
                                      int ElementCount,                     // Return Element count
                                      int Index,                            // Start Index.
                                      out byte[] Data)                      // out. Return raw data. Null if an error occur.
        {
            // Data is set first so the out parameter has a value on every path, including the
            // exceptions thrown below.
            Data = null;

            // Check Data = null if PropertyAccess is not set.
            if (this.propertyAccess == null)
            {
                throw new FalconException("Property Access not opened.", "FalconInterfaceStatic - PropertyValueRead");
            }

            // Property IDs must fit in one byte, 0 to 255. Out-of-range IDs fail before any bus
            // traffic.
            if (PropertyId < 0 || PropertyId > 255)
            {
                throw new FalconException("Invalid Property ID: " + PropertyId.ToString(), "FalconInterfaceStatic - PropertyValueRead");
            }

            try
            {
                // Try Read-Access
                object ReturnVal = this.propertyAccess.Read(ObjectId, PropertyId, PropertyType, Index, ElementCount);
                // A return value that is not a byte array leaves Data null without an error.
                // Callers must check for null.
                if (ReturnVal is byte[])
                {
                    Data = ReturnVal as byte[];
                }

                if (Program.ClArgs.LogProperties)
                {
                    // The ID is logged as two hex digits, for example 161 becomes "A1".
                    string log = "Property Value Read: Id " + PropertyId.ToString("X2") + ", Type " + PropertyType.ToString() +
                                 ", Index " + Index.ToString() + ", Count " + ElementCount.ToString() + "    Rückgabe: ";
                    if(Data != null)
                    {
                        log += FalconApi.BytesToHexString(Data);
                    }
                    else
                    {
                        log += "Keine";
                    }

                    LogFile.LogString(log, LogEntryType.Property);
                }
            }
            catch(Exception Ex) 
            { 
                Data = null;
                throw new FalconException("Error Property Value Read", Ex, new string[] { "FalconInterfaceStatic - ProperyValueRead" }); 
            }
        }


        public void PropertyValueWrite(int ObjectId,                        // ID of the Object. 0 = Device Object.
                                       int PropertyId,                      // ID of the Property (Dec, max=255)
                                       PropertyTypes PropertyType,          // Property Type
                                       int ElementCount,                    // Element Count
                                       int Index,                           // Starting Index
                                       byte[] Data)                         // raw data
        {
            // Check Data = null if PropertyAccess is not set.
            if (this.propertyAccess == null)
            {
                throw new FalconException("Property Access not opened.", "FalconInterfaceStatic - PropertyValueWrite");
            }

            if (PropertyId < 0 || PropertyId > 255)
            {
                throw new FalconException("Invalid Property ID: " + PropertyId.ToString(), "FalconInterfaceStatic - PropertyValueWrite");
            }

            // Empty or null data is rejected before the library is called.
            if (Data == null || Data.Length == 0)
            {
                throw new FalconException("Invalid Property Data", "FalconInterfaceStatic - PropertyValueWrite");
            }

            try
            {
                // Need to convert binary to string
                string ByteString = FalconApi.BytesToHexString(Data, true);

                // Try Write-Access
                this.propertyAccess.Write(ObjectId, PropertyId, PropertyType, Index, ElementCount, ByteString, true);

                        // Logs only when the command-line switch for property logging is set. The
                        // same switch controls read logging.
                        if (Program.ClArgs.LogProperties)
                {
                    string log = "Property Value Write: Id " + PropertyId.ToString("X2") + ", Type " + PropertyType.ToString() +
                                ", Index " + Index.ToString() + ", Count " + ElementCount.ToString() + "    Daten: ";
                    if (Data != null)
                    {
                        log += ByteString;
                    }
                    else
                    {
                        log += "Keine";
                    }

                    LogFile.LogString(log, LogEntryType.Property);
                }
            }
            catch (Exception Ex)
            {
                // Library errors, including a failed hex conversion, are wrapped with this
                // method's label.
                throw new FalconException("Error writing to Property", Ex, new string[] { "FalconInterfaceStatic - ProperyValueWrite" });
            }
        }
    }
}
