// Stand-in for the KNX device: one plain in-memory annual time switch per physical address,
// living as long as the process. Object 5 answers what ObeliskServer's write and read state
// machines expect:
//   property 160, index 1..50 (area 0) and 51..100 (area 1): one 10-byte block each;
//   property 161: the status, and after a read request the piece that is ready;
//   property 162: the commands; reading it gives back the last command and 0 (done).
using System;
using System.Collections.Generic;

namespace EIBA.Interop.Falcon
{
    internal class Device
    {
        internal const int ObjectIndex = 5;

        private const int PropData = 160;
        private const int PropStatus = 161;
        private const int PropCommand = 162;

        private const int AreaSize = 500;
        private const int ProgramsBase = 2816;

        private static readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();

        private readonly byte[] blocks = new byte[2 * AreaSize];
        private readonly byte[] storage = new byte[16384];
        private readonly byte[] status = new byte[6];

        private byte lastCommand;
        private bool onlyPrograms;
        private int storageEnd;
        private int readPosition;

        internal static Device At(string address)
        {
            lock (devices)
            {
                Device device;
                if (!devices.TryGetValue(address, out device))
                {
                    device = new Device();
                    devices.Add(address, device);
                }
                return device;
            }
        }

        internal byte[] Read(int propertyId, int index)
        {
            byte[] value = new byte[10];
            switch (propertyId)
            {
                case PropData:
                    Array.Copy(blocks, BlockOffset(index), value, 0, 10);
                    break;
                case PropStatus:
                    Array.Copy(status, value, status.Length);
                    break;
                case PropCommand:
                    value[0] = lastCommand;
                    break;
                default:
                    throw new ArgumentException("Property " + propertyId + " not present");
            }
            return value;
        }

        internal void Write(int propertyId, int index, byte[] data)
        {
            if (propertyId == PropData)
            {
                Array.Copy(data, 0, blocks, BlockOffset(index), 10);
                return;
            }
            if (propertyId != PropCommand)
            {
                throw new ArgumentException("Property " + propertyId + " not writable");
            }

            switch (data[0])
            {
                case 1:     // PrepareWrite: 0 = full image, 1 = programs only
                    onlyPrograms = data[1] == 1;
                    SetStatus(2);
                    break;
                case 2:
                    if (data[1] == 1)
                    {
                        FillBlocks(data[2], data[3], data[4]);
                    }
                    else if (data[1] == 2)
                    {
                        WriteEmptyEntries(data[2], data[3] * 256 + data[4], data[5]);
                    }
                    else
                    {
                        SetStatus(0x10);
                    }
                    break;
                case 3:     // Data Ready: area, start address, byte count
                    int start = (onlyPrograms ? ProgramsBase : 0) + data[2] * 256 + data[3];
                    int count = data[4] * 256 + data[5];
                    Array.Copy(blocks, data[1] * AreaSize, storage, start, count);
                    storageEnd = Math.Max(storageEnd, start + count);
                    SetStatus(0x12);
                    break;
                case 4:     // All Stop
                    SetStatus(0);
                    break;
                case 5:     // transmission finished
                    SetStatus(0x14);
                    break;
                case 0x21:  // prepare read
                    readPosition = 0;
                    SetStatus(0x22);
                    break;
                case 0x23:  // next piece of the storage into the given area
                    PutNextPiece(data[1]);
                    break;
                default:
                    throw new ArgumentException("Unknown command " + data[0]);
            }
            lastCommand = data[0];
        }

        private static int BlockOffset(int index)
        {
            if (index < 1 || index > 100)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            return (index - 1) * 10;
        }

        private void SetStatus(byte value)
        {
            Array.Clear(status, 0, status.Length);
            status[0] = value;
        }

        private void FillBlocks(int index, int count, byte value)
        {
            for (int i = 0; i < count; i++)
            {
                int offset = BlockOffset(index + i);
                for (int j = 0; j < 10; j++)
                {
                    blocks[offset + j] = value;
                }
            }
        }

        /// <summary>
        /// Empty switching times with consecutive pointers, low byte first, and the end
        /// marker 0x3F: at bytes 7 to 9 in a full image, at bytes 1 to 3 in programs only.
        /// </summary>
        private void WriteEmptyEntries(int index, int pointer, int count)
        {
            int pointerAt = onlyPrograms ? 1 : 7;
            for (int i = 0; i < count; i++)
            {
                int offset = BlockOffset(index + i);
                Array.Clear(blocks, offset, 10);
                blocks[offset + pointerAt] = (byte)(pointer + i);
                blocks[offset + pointerAt + 1] = (byte)((pointer + i) >> 8);
                blocks[offset + pointerAt + 2] = 0x3f;
            }
        }

        private void PutNextPiece(int area)
        {
            int length = Math.Min(AreaSize, storageEnd - readPosition);
            Array.Copy(storage, readPosition, blocks, area * AreaSize, length);
            SetStatus(readPosition + length >= storageEnd ? (byte)0x26 : (byte)0x25);
            status[1] = (byte)area;
            status[2] = (byte)(readPosition >> 8);
            status[3] = (byte)readPosition;
            status[4] = (byte)(length >> 8);
            status[5] = (byte)length;
            readPosition += length;
        }
    }
}
