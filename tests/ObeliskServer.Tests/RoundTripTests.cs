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
        public const int NominalBytes = 11072;

        /// <summary>
        /// Writes the image, reads it back and returns what 00 01 22 answers after the header.
        /// </summary>
        public static byte[] Run(byte flags, byte[] image)
        {
            byte[] device = { 1, 1, 5 };
            using (ServerProcess server = new ServerProcess())
            {
                Assert.Equal(new byte[] { 0x00, 0x02, 0x01, 0x00 }, server.Send(0x00, 0x01, 0x01));

                Assert.Equal(new byte[] { 0x00, 0x02, 0x10, 0x00 }, server.Send(ServerProcess.WriteTelegram(flags, device, image)));
                byte[] written = server.WaitUntilIdle(0x11);
                Assert.Equal(new byte[] { 0x00, 0x06, 0x11, 0x00, 0x00 }, Head(written, 5));
                Assert.Equal(0x00, written[7]);

                Assert.Equal(new byte[] { 0x00, 0x02, 0x20, 0x00 }, server.Send(ServerProcess.ReadTelegram(device)));
                byte[] read = server.WaitUntilIdle(0x21);
                Assert.Equal(new byte[] { 0x00, 0x06, 0x21, 0x00, 0x00 }, Head(read, 5));
                Assert.Equal(0x00, read[7]);

                byte[] answer = server.Send(0x00, 0x01, 0x22);
                Assert.Equal(new byte[] { 0x40, 0x01, 0x34 }, Head(answer, 3));
                byte[] data = new byte[answer.Length - 3];
                Array.Copy(answer, 3, data, 0, data.Length);
                Assert.Equal(16384, data.Length);
                return data;
            }
        }

        public static byte[] Head(byte[] data, int count)
        {
            byte[] head = new byte[count];
            Array.Copy(data, head, count);
            return head;
        }

        public static byte[] Part(byte[] data, int start, int end)
        {
            byte[] part = new byte[end - start];
            Array.Copy(data, start, part, 0, part.Length);
            return part;
        }

        /// <summary>
        /// Runs of equal blocks below 3000 (inside a frame, up to its last block and across frame
        /// ends), then empty switching times from 3000 with consecutive pointers, broken now and
        /// then by a used entry or a jump of the pointer. Blocks start at start + 10 * n.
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
                if (block % 37 == 0)
                {
                    continue;                      // used entry
                }
                if (block % 23 == 0)
                {
                    pointer += 5;                  // not consecutive
                }
                Fill(image, b, 10, 0);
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

            byte[] data = RoundTrip.Run(0x00, image);

            Assert.Equal(RoundTrip.Part(image, 0, RoundTrip.NominalBytes), RoundTrip.Part(data, 0, RoundTrip.NominalBytes));
        }
    }

    public class OptimizedWriteTests
    {
        [Fact]
        public void Optimize_EqualBlocksAndEmptySwitchingTimes_ArriveAsTheSameBytes()
        {
            byte[] image = RoundTrip.OptimizableImage(0, false);

            byte[] data = RoundTrip.Run(0x02, image);

            Assert.Equal(RoundTrip.Part(image, 0, RoundTrip.NominalBytes), RoundTrip.Part(data, 0, RoundTrip.NominalBytes));
        }
    }

    public class ProgramsOnlyWriteTests
    {
        [Fact]
        public void OptimizedProgramsOnly_StartsAt2816_AndArrivesUnchanged()
        {
            byte[] image = RoundTrip.OptimizableImage(2816, true);

            byte[] data = RoundTrip.Run(0x06, image);

            Assert.Equal(new byte[2816], RoundTrip.Part(data, 0, 2816));
            Assert.Equal(RoundTrip.Part(image, 2816, RoundTrip.NominalBytes), RoundTrip.Part(data, 2816, RoundTrip.NominalBytes));
        }
    }
}
