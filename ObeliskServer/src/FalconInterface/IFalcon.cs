/*
 * Contract that FalconApi delegates to: AssemblyLoaded gates every FalconApi device call. Reads
 * and writes address a property by object number, property id, type, element count and index, and
 * a read returns its data through an out buffer.
 */
using System;
using ObeliskServer.Falcon;

namespace ObeliskServer.FalconInterface
{
    public interface IFalcon
    {
        FalconErrorMessages ErrorMessage { get; }
        Boolean AssemblyLoaded { get; }
        String FalconVersion { get; }

        void ShowConnectionManager(ref String conParams, ref Guid conGuid, bool allowEdit);

        void OpenPropertyConnectionless(String DeviceAdress, Int32 Retries = 0);
        void ClosePropertyAccess();

        void PropertyValueRead(Int32 ObjId, Int32 PropertyId, PropertyTypes PropertyType,
                                    Int32 ElementCount, Int32 Index, out byte[] Data);
        void PropertyValueWrite(Int32 ObjId, Int32 PropertyId, PropertyTypes PropertyType,
                                    Int32 ElementCount, Int32 Index, byte[] Data);
    }
}
