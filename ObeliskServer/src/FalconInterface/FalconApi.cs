/*
 * Wraps an IFalcon implementation with guarded synchronous and thread-pool property reads and
 * writes, plus static helpers that convert bytes, hex text and dotted addresses. Every device call
 * first checks IsFalconInterfaceInvalid and throws a FalconException, which logs itself, when
 * there is no interface or no loaded assembly. A Begin call stores the caller's callback and sets
 * the busy flag under the instance lock, then queues a task. The task copies the callback,
 * performs the call, clears the flag in finally and invokes the callback with a FalconAsyncResult
 * wrapping the PropertyData. Only one asynchronous operation can be in flight per instance.
 */
using System;
using System.Collections.Generic;
using ObeliskServer.FalconInterface;
using ObeliskServer.Falcon;
using System.Threading;
using System.Runtime.CompilerServices;

namespace ObeliskServer.FalconInterface
{
    public class FalconApi
    {
        /// <summary>
        /// Set once by the constructor and may be null, which IsFalconInterfaceInvalid reports.
        /// </summary>
        protected IFalcon falconInterface;

        /// <summary>
        /// Set before a background task is queued and cleared by the task in its finally block.
        /// Begin calls, which run one at a time, use it to refuse a second concurrent operation.
        /// </summary>
        protected bool                          asyncOpActive;
        /// <summary>
        /// Callback of the operation in flight; written by Begin calls and read once by the running
        /// task before it clears asyncOpActive.
        /// </summary>
        protected System.AsyncCallback          asyncCallback;

        /// <summary>
        /// True when there is no interface or its assembly did not load; every public device
        /// operation tests this before delegating.
        /// </summary>
        protected Boolean IsFalconInterfaceInvalid
        {
            get
            {
                if (falconInterface == null ||
                    falconInterface.AssemblyLoaded == false)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Null is accepted here; the problem only surfaces as a FalconException on the first
        /// device call.
        /// </summary>
        public FalconApi(IFalcon FalconInterface)
        {
            falconInterface = FalconInterface;
        }


        /// <summary>
        /// Parameters and id are passed by reference, so any values the interface assigns flow back
        /// to the caller.
        /// </summary>
        public void ShowConnectionManager(ref String conParams, ref Guid conGuid, bool allowEdit)
        {
            if (IsFalconInterfaceInvalid)
                throw new FalconException("Falcon interface invalid", "FalconApi - ShowConnectionManager");

            falconInterface.ShowConnectionManager(ref conParams, ref conGuid, allowEdit);
        }

        public void OpenPropertyConnectionless(String DeviceAdress, Int32 Retries)
        {
            if (IsFalconInterfaceInvalid)
                throw new FalconException("Falcon interface invalid", "FalconApi - OpenPropertyConnectionless");

            falconInterface.OpenPropertyConnectionless(DeviceAdress, Retries);
        }
        /// <summary>
        /// Same as the two-argument overload with zero retries.
        /// </summary>
        public void OpenPropertyConnectionless(String DeviceAdress)
        {
            if (IsFalconInterfaceInvalid)
                throw new FalconException("Falcon interface invalid", "FalconApi - OpenPropertyConnectionless");

            falconInterface.OpenPropertyConnectionless(DeviceAdress, 0);
        }

        public void ClosePropertyAccess()
        {        
            if (IsFalconInterfaceInvalid)
                throw new FalconException("Falcon interface invalid", "FalconApi - ClosePropertyAccess");

            falconInterface.ClosePropertyAccess();
        }

        /// <summary>
        /// Reads synchronously with a fixed object number, an element count of 1 and index 1.
        /// Unlike PropertyReadTask it does not reject a null buffer, so callers may receive null.
        /// </summary>
        public byte[] PropertyValueRead(int PropertyId, PropertyTypes PropertyType)
        {
            if (IsFalconInterfaceInvalid)
                throw new FalconException("Falcon interface invalid", "FalconApi - PropertyValueRead");

            byte[] Data;
            falconInterface.PropertyValueRead(5, PropertyId, PropertyType, 1, 1, out Data);
            return Data;
        }

        /// <summary>
        /// Reads element index 1.
        /// </summary>
        public void BeginPropertyValueReadAsync(int PropertyId, PropertyTypes PropertyType, AsyncCallback Callback)
        {
            BeginPropertyValueReadAsync(PropertyId, PropertyType, 1, Callback);
        }

        /// <summary>
        /// Synchronized locks this instance, so the busy check and the setting of asyncOpActive
        /// cannot interleave with another Begin call; the task clears the flag without taking the
        /// lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void BeginPropertyValueReadAsync(int PropertyId, PropertyTypes PropertyType, int Index, AsyncCallback Callback)
        {
            
            if (IsFalconInterfaceInvalid)
                throw new FalconException ("Falcon interface invalid", "FalconApi - BeginPropertyValueReadAsync");

            if (asyncOpActive == true)
                throw new FalconException ("Synchrone action is already active", "FalconApi - BeginPropertyValueReadAsync"); 
                
            if(Callback == null)
                throw new FalconException ("No callback methode available", "FalconApi - BeginPropertyValueReadAsync"); 

            try
            {
                PropertyData data = new PropertyData();
                data.propertyId     = PropertyId;
                data.type           = PropertyType;
                data.index          = Index;
                

                // The callback is stored before the flag is set and before queuing, so the task
                // finds it when it starts.
                asyncCallback       = Callback;
                asyncOpActive       = true;
                

                // A false return from QueueUserWorkItem is turned into an exception, so the catch
                // below resets the state in one place.
                bool success = ThreadPool.QueueUserWorkItem(new WaitCallback(PropertyReadTask), data);

                if (success == false)
                    throw new Exception();

            }
            catch (Exception e)
            {
                // Resetting both fields after a failed queue lets a later Begin call proceed
                // instead of being refused as busy.
                asyncCallback       = null;
                asyncOpActive       = false;

                throw new FalconException("Cannot queue a asynchron PropertyValueRead", e, "FalconApi - BeginPropertyValueReadAsync");
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. The object number and element count come from whatever
        /// PropertyData holds, since the Begin call sets only id, type and index.
        /// </summary>
        void PropertyReadTask(object stateInfo)
        {
            byte[] data;
            PropertyData propData = stateInfo as  PropertyData;
            AsyncCallback callback = asyncCallback;

            try
            {
                falconInterface.PropertyValueRead(propData.objectNumber, propData.propertyId, propData.type, propData.count, propData.index, out data);
                
                // A null buffer counts as failure, so the callback never sees success without
                // data.
                if(data == null)
                    throw new Exception();
                
                propData.success    = true;
                propData.returnData = data;
            }
            catch (Exception e)
            {
                // Any exception from the interface is swallowed and reaches the callback only as
                // success false with no data.
                propData.success    = false;
                propData.returnData = null;
            }
            finally
            {
                // Clearing the flag in finally lets the next Begin call through even when the read
                // throws.
                propData.finished   = true;
                asyncOpActive   = false;
            }
                
            // The callback was taken from the shared field before the busy flag was cleared, so a
            // new Begin call cannot hand this result to its own callback.
            callback.Invoke(new FalconAsyncResult(propData));
        }


        public void PropertyValueWrite(int PropertyId, PropertyTypes PropertyType, byte Data)
        {
            PropertyValueWrite(PropertyId, PropertyType, new byte[] { Data });
        }
        /// <summary>
        /// Null or empty data is refused before reaching the interface; the write uses the same
        /// fixed object number, count and index as PropertyValueRead.
        /// </summary>
        public void PropertyValueWrite(int PropertyId, PropertyTypes PropertyType, byte[] Data)
        {           
            if (IsFalconInterfaceInvalid)
                throw new FalconException("Falcon interface invalid", "FalconApi - PropertyValueWrite");

            if (Data == null || Data.Length == 0)
                throw new FalconException("Invalid Data to send", "FalconApi - PropertyValueWrite");

            falconInterface.PropertyValueWrite(5, PropertyId, PropertyType, 1, 1, Data);
        }

        /// <summary>
        /// Wraps the single byte in a one-element array and writes at index 1.
        /// </summary>
        public void BeginPropertyValueWriteAsync(int PropertyId, PropertyTypes PropertyType, byte Data, AsyncCallback callback)
        {
            BeginPropertyValueWriteAsync(PropertyId, PropertyType, 1, new byte[] { Data } , callback);
        }
        public void BeginPropertyValueWriteAsync(int PropertyId, PropertyTypes PropertyType, byte[] Data, AsyncCallback callback)
        {
            BeginPropertyValueWriteAsync(PropertyId, PropertyType, 1, Data, callback);
        }
        /// <summary>
        /// Follows the same locking and busy-flag rules as the read variant. Data is checked before
        /// any state changes, so a refusal leaves no pending callback.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void BeginPropertyValueWriteAsync(int PropertyId, PropertyTypes PropertyType, int Index, byte[] Data, AsyncCallback callback)
        {
            if (IsFalconInterfaceInvalid)
                throw new FalconException("Falcon interface invalid", "FalconApi - BeginPropertyValueWriteAsync");

            if (asyncOpActive == true)
                throw new FalconException("Synchrone action is already active", "FalconApi - BeginPropertyValueWriteAsync");

            if (callback == null)
                throw new FalconException("No callback methode available", "FalconApi - BeginPropertyValueWriteAsync");

            if(Data == null || Data.Length == 0)
                throw new FalconException("Invlaid data to send", "FalconApi - BeginPropertyValueWriteAsync"); 

            try
            {
                PropertyData propData   = new PropertyData();

                propData.propertyId     = PropertyId;
                propData.type           = PropertyType;
                propData.writeData      = Data;
                propData.index          = Index;
                

                asyncCallback       = callback;
                asyncOpActive       = true;
                

                bool success = ThreadPool.QueueUserWorkItem(new WaitCallback(PropertyWriteTask), propData);

                if (success == false)
                    throw new Exception();

            }
            catch (Exception e)
            {
                asyncCallback   = null;
                asyncOpActive   = false;

                throw new FalconException("Cannot queue a asynchron PropertyValueWrite", e, "FalconApi - BeginPropertyValueWriteAsync");
            }
        }

        /// <summary>
        /// Mirrors PropertyReadTask: success is true only when the interface call returns without
        /// throwing.
        /// </summary>
        void PropertyWriteTask(object stateInfo)
        {
            PropertyData propData   = stateInfo as PropertyData;
            AsyncCallback callback  = asyncCallback;

            try
            {
                falconInterface.PropertyValueWrite(propData.objectNumber, propData.propertyId, propData.type, propData.count, propData.index, propData.writeData);
                propData.success    = true;
            }
            catch (Exception e)
            {
                propData.success    = false;
            }
            finally
            {
                propData.finished   = true;
                asyncOpActive       = false;
            }
                
            // Invoked after the flag is cleared and outside the try, so an exception thrown by the
            // callback is not caught here.
            callback.Invoke(new FalconAsyncResult(propData));
        }


        /// <summary>
        /// Writes each value in decimal followed by a space: {1, 255} gives "1 255 ".
        /// </summary>
        public static String ByteArrayToString(byte[] data)
        {

            if (data == null || data.Length == 0)
                return "";


            string resString = "";
            for (int i = 0; i < data.Length; i++)
                resString += data[i].ToString() + " ";

            return resString;
        }



        public static String BytesToHexString(byte[] data)
        {
            return BytesToHexString(data, false);
        }

        /// <summary>
        /// Each byte becomes a 0x-prefixed, two-digit uppercase hex pair, separated by spaces: {10,
        /// 255} gives "0x0A 0xFF". Null or empty input gives an empty string.
        /// </summary>
        public static String BytesToHexString(byte[] data, bool with0x)
        {

            String resString = "";

            if (data == null || data.Length == 0)
                return "";

            resString = "0x" + data[0].ToString("X2");
            for (int i = 1; i < data.Length; i++)
                resString += " 0x" + data[i].ToString("X2");

            return resString;

        }

        /// <summary>
        /// Parses comma-separated hex tokens, skipping empty ones, so "0a,,ff" gives {10, 255}.
        /// Null or empty input, or any token that HexStringToByte rejects, yields null rather than
        /// a partial array.
        /// </summary>
        public static byte[] HexStringToBytes(String hexStr)
        {
            List<byte> resBytes = new List<byte>();


            if (String.IsNullOrEmpty(hexStr))
                return null;

            String[] hexData = hexStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (hexData == null || hexData.Length == 0)
                return null;

            byte resValue;

            for (int i = 0; i < hexData.Length; i++)
            {
                if (HexStringToByte(hexData[i], out resValue))
                    resBytes.Add(resValue);
                else
                    return null;
            }

            return resBytes.ToArray();



        }


        
        public static bool HexStringToByte(string s, out byte value8Bit)
        {
            int value;

            value8Bit = 0;

            if (HexStringToInt(s, out value))
            {
                // The cast keeps only the low 8 bits, so "1ff" (511) becomes 255.
                value8Bit = (byte)value;                
                return true;
            }

            return false;
        }
        /// <summary>
        /// Removes every "0x", lowercases and trims, then sums the digits from the right with
        /// rising powers of 16: "1f" gives 15·1 + 1·16 = 31. Any character outside 0-9 and a-f,
        /// including an inner space, returns false. A string that is empty after stripping returns
        /// true with 0.
        /// </summary>
        public static bool HexStringToInt(string s, out int value)
        {
            value = 0;
            s = s.Replace("0x", "").ToLower().Trim();

            int power = 0;
            int result = 0;

            for (int i = s.Length - 1; i >= 0; i--)
            {
                char ch = s[i];
                int partRes;

                // 0..9
                if (ch >= '0' && ch <= '9')
                    partRes = ch - '0';

                // a..f
                else if (ch >= 'a' && ch <= 'f')
                    partRes = ch - 'a' + 10;
                else
                    return false;

                result += partRes * (int)Math.Pow(16, power);
                power++;
            }

            value = result;
            return true;

        }

        /// <summary>
        /// Splits a 16-bit address into a 4-bit area, a 4-bit section and an 8-bit device: 0x1203
        /// gives "1.2.3".
        /// </summary>
        public static String UShortToAdressString(UInt16 adr)
        {
            int area    = adr >> 12;
            int section = (adr & 0x0f00) >> 8;
            int device  = (adr & 0xff);

            return Convert.ToString(area) + "." + Convert.ToString(section) + "."+Convert.ToString(device);

        }

        /// <summary>
        /// Inverse of UShortToAdressString: "1.2.3" gives 0x1203. A wrong part count, a non-numeric
        /// part or an out-of-range value returns 0, the same result as "0.0.0". A null string
        /// throws from Split.
        /// </summary>
        public static UInt16 AdressStringToUShort(String adr)
        {
            char[] split = { '.' };

            string[] parts = adr.Split(split);

            if (parts.Length != 3)
                return 0;

            int area    = 0;
            int section = 0;
            int device  = 0;

            try
            {
                area = Convert.ToInt32(parts[0]);
                section = Convert.ToInt32(parts[1]);
                device = Convert.ToInt32(parts[2]);

            }
            catch (Exception e)
            {
                return 0;
            }

            // These ranges match the bit widths packed below: area and section 0 to 15, device 0
            // to 255.
            if (area < 0 || area > 15)
                return 0;
            if (section < 0 || section > 15)
                return 0;
            if (device < 0 || device > 0xff)
                return 0;

            UInt16 res = (UInt16) (area << 12);
            res |= (UInt16) (section << 8);
            res |= (UInt16) device;

            return res;
        }



    }
}
