// Stand-in for the Falcon KNX driver's interop library: the connection objects and the
// connection manager, with only the members that ObeliskServer calls. It offers one KNX
// interface of its own, which reaches the in-memory devices of Device.cs.
using System;

namespace EIBA.Interop.Falcon
{
    public enum ConnectionMode
    {
        LanTunnelConnection,
        LogoffFromDevice
    }

    public enum DeviceOpenError
    {
        ErrNoError,
        ErrDriverNotFound
    }

    public interface IConnection
    {
        ConnectionMode Mode { get; set; }

        DeviceOpenError Open2(string driverGuid, string parameters);
    }

    public interface IConnectionCustom
    {
        ConnectionMode Mode { get; set; }

        string TargetAddress { get; set; }
    }

    public class ConnectionObjectClass : IConnection, IConnectionCustom
    {
        private ConnectionMode mode;

        public string TargetAddress { get; set; }

        internal bool IsOpen { get; private set; }

        /// <summary>
        /// Logoff closes the connection.
        /// </summary>
        public ConnectionMode Mode
        {
            get { return mode; }
            set
            {
                mode = value;
                if (value == ConnectionMode.LogoffFromDevice)
                {
                    IsOpen = false;
                }
            }
        }

        /// <summary>
        /// Opens only through this stand-in's own driver, named by its Guid in braces.
        /// </summary>
        public DeviceOpenError Open2(string driverGuid, string parameters)
        {
            if (!string.Equals(driverGuid, "{" + ConnectionManagerClass.DriverGuid + "}", StringComparison.OrdinalIgnoreCase))
            {
                return DeviceOpenError.ErrDriverNotFound;
            }
            IsOpen = true;
            return DeviceOpenError.ErrNoError;
        }
    }

    public static class ConnectionObjectFactory
    {
        public static IConnection CreateLicensedConnectionObject(string first, string second)
        {
            return new ConnectionObjectClass();
        }
    }

    public class AutoDisposeConnectionObject : IDisposable
    {
        private readonly IConnection connection;

        public AutoDisposeConnectionObject(IConnection connection)
        {
            this.connection = connection;
        }

        public void Dispose()
        {
            connection.Mode = ConnectionMode.LogoffFromDevice;
        }
    }

    public class FalconConnection
    {
        public string Parameters;

        public Guid guidEdi;
    }

    public interface IConnectionManager
    {
        FalconConnection GetConnection(string parameters, int allowEdit);
    }

    /// <summary>
    /// Shows no dialog: it hands back the given parameters, or a description of its one
    /// interface when they are empty, and that interface's driver Guid.
    /// </summary>
    public class ConnectionManagerClass : IConnectionManager
    {
        internal static readonly Guid DriverGuid = new Guid("6d1f4a2c-3b8e-4f7a-9c05-2e7b1d8a4f30");

        public FalconConnection GetConnection(string parameters, int allowEdit)
        {
            FalconConnection connection = new FalconConnection();
            connection.Parameters = string.IsNullOrEmpty(parameters) ? "Stand-in KNX interface (in-memory devices)" : parameters;
            connection.guidEdi = DriverGuid;
            return connection;
        }
    }
}
