using System;
using Xunit;

namespace ObeliskServer.Tests
{
    /// <summary>
    /// A write telegram carried through to the device, then a read telegram that reads it back:
    /// the test of both state machines. Each class runs in parallel with the others.
    /// </summary>
    public static class RoundTrip
    {
        private const int NominalBytes = 11072;

        /// <summary>
        /// Writes the image, reads it back through 00 01 22 and compares the written part from
        /// start on; what lies below start stays as the new device had it (zeros).
        /// </summary>
        public static void AssertArrives(byte flags, byte[] image, int start)
        {
            byte[] device = { 1, 1, 5 };
            using (ServerProcess server = new ServerProcess())
            {
                Assert.Equal(new byte[] { 0x00, 0x02, 0x01, 0x00 }, server.Send(0x00, 0x01, 0x01));

                Assert.Equal(new byte[] { 0x00, 0x02, 0x10, 0x00 }, server.Send(ServerProcess.WriteTelegram(flags, device, image)));
                byte[] written = server.WaitUntilIdle(0x11);
                Assert.Equal(new byte[] { 0x00, 0x06, 0x11, 0x00, 0x00 }, Part(written, 0, 5));
                Assert.Equal(0x00, written[7]);

                Assert.Equal(new byte[] { 0x00, 0x02, 0x20, 0x00 }, server.Send(ServerProcess.ReadTelegram(device)));
                byte[] read = server.WaitUntilIdle(0x21);
                Assert.Equal(new byte[] { 0x00, 0x06, 0x21, 0x00, 0x00 }, Part(read, 0, 5));
                Assert.Equal(0x00, read[7]);

                byte[] answer = server.Send(0x00, 0x01, 0x22);
                Assert.Equal(new byte[] { 0x40, 0x01, 0x34 }, Part(answer, 0, 3));
                byte[] data = Part(answer, 3, answer.Length);
                Assert.Equal(16384, data.Length);
                Assert.Equal(new byte[start], Part(data, 0, start));
                Assert.Equal(Part(image, start, NominalBytes), Part(data, start, NominalBytes));
            }
        }

        private static byte[] Part(byte[] data, int start, int end)
        {
            byte[] part = new byte[end - start];
            Array.Copy(data, start, part, 0, part.Length);
            return part;
        }

        /// <summary>
        /// Runs of equal blocks below 3000 (inside a frame, up to its last block and across frame
        /// ends), then empty switching times from 3000 with consecutive pointers, broken now and
        /// then by a used entry (with the next pointer and end byte) or a jump of the pointer.
        /// Blocks start at start + 10 * n.
        /// </summary>
        public static byte[] OptimizableImage(int start, bool onlyPrograms)
        {
            Random random = new Random(7);
            byte[] image = new byte[16384];
            random.NextBytes(image);
            int block = 0;
            for (int b = start; b < 3000; b += 10, block++)
            {
                if (block % 9 < 4 || (b >= 1200 && b < 2300))
                {
                    Fill(image, b, 10, (byte)(b >= 1200 && b < 2300 ? 0 : 0x55));
                }
            }
            int pointer = 0x0100;
            for (int b = start + (3000 - start + 9) / 10 * 10; b + 10 <= 11100; b += 10, block++)
            {
                if (block % 23 == 0)
                {
                    pointer += 5;                  // not consecutive
                }
                if (block % 37 != 0)
                {
                    Fill(image, b, 10, 0);         // else a used entry
                }
                int at = onlyPrograms ? 1 : 7;
                image[b + at] = (byte)pointer;
                image[b + at + 1] = (byte)(pointer >> 8);
                image[b + at + 2] = 0x3F;
                pointer++;
            }
            return image;
        }

        private static void Fill(byte[] image, int start, int count, byte value)
        {
            for (int i = start; i < start + count; i++)
            {
                image[i] = value;
            }
        }
    }

    public class WriteReadTests
    {
        [Fact]
        public void WriteThenRead_GivesBackTheImagesFirst11072Bytes()
        {
            byte[] image = new byte[16384];
            new Random(1).NextBytes(image);

            RoundTrip.AssertArrives(0x00, image, 0);
        }
    }

    public class OptimizedWriteTests
    {
        [Fact]
        public void Optimize_EqualBlocksAndEmptySwitchingTimes_ArriveAsTheSameBytes()
        {
            RoundTrip.AssertArrives(0x02, RoundTrip.OptimizableImage(0, false), 0);
        }
    }

    public class ProgramsOnlyWriteTests
    {
        [Fact]
        public void OptimizedProgramsOnly_StartsAt2816_AndArrivesUnchanged()
        {
            RoundTrip.AssertArrives(0x06, RoundTrip.OptimizableImage(2816, true), 2816);
        }
    }
}
