/*
 * Tests the state machines' base class and the write and read machines against a fake IFalcon
 * driver instead of a real device. Machine makes the base class's protected retry counter and
 * reply check callable from tests. Driver answers reads of the status property (161) according to
 * the last command written to property 162, and can make one command always fail. The two machine
 * tests assign the static AppMain.falconApi before creating the machine, then step it in
 * RunToTheEnd until it is idle and check its final status.
 */
using System;
using System.Threading;
using ObeliskServer.Falcon;
using ObeliskServer.FalconInterface;
using Xunit;

namespace ObeliskServer.Tests
{
    /// <summary>
    /// Retry counting and the reply check of the state machines' base, which only error paths
    /// reach, and the write and read machines' ends when the device answers badly.
    /// </summary>
    public class ObeliskStateMachineTests
    {
        /// <summary>
        /// Exposes the base class's protected SetRetryCount, IncRetries, propData and
        /// CheckPropertyDataRx to the tests.
        /// </summary>
        private class Machine : ObeliskStateMachine
        {
            public void SetRetries(int retries)
            {
                SetRetryCount(retries);
            }

            public bool NextRetry()
            {
                return IncRetries();
            }

            public bool Check(int minimumBytes, PropertyData data)
            {
                // CheckPropertyDataRx takes only the byte count, so the data it judges is placed
                // in the inherited propData field first.
                propData = data;
                return CheckPropertyDataRx(minimumBytes);
            }
        }

        /// <summary>
        /// A device whose status (property 161) after the last command is StatusAfter(command), no
        /// answer where that is null, and which fails the command FailingCommand.
        /// </summary>
        private class Driver : IFalcon
        {
            /// <summary>
            /// Maps the last accepted command byte to the bytes a read of property 161 returns; a
            /// null result makes that read throw TimeoutException, like a device that does not
            /// answer.
            /// </summary>
            public Func<byte, byte[]> StatusAfter;
            public byte FailingCommand;
            /// <summary>
            /// Starts at 0 and changes only on a successful write to property 162.
            /// </summary>
            private byte lastCommand;

            public FalconErrorMessages ErrorMessage { get { return FalconErrorMessages.Ok; } }
            public bool AssemblyLoaded { get { return true; } }
            public string FalconVersion { get { return ""; } }

            public void ShowConnectionManager(ref string conParams, ref Guid conGuid, bool allowEdit) { }
            public void OpenPropertyConnectionless(string DeviceAdress, int Retries = 0) { }
            public void ClosePropertyAccess() { }

            public void PropertyValueRead(int ObjId, int PropertyId, PropertyTypes PropertyType, int ElementCount, int Index, out byte[] Data)
            {
                // Any property other than 161 reads as ten zero bytes.
                Data = PropertyId == 161 ? StatusAfter(lastCommand) : new byte[10];
                if (Data == null)
                {
                    throw new TimeoutException();
                }
            }

            public void PropertyValueWrite(int ObjId, int PropertyId, PropertyTypes PropertyType, int ElementCount, int Index, byte[] Data)
            {
                if (PropertyId == 162)
                {
                    // Only the first byte of the written data counts as the command.
                    if (Data[0] == FailingCommand)
                    {
                        throw new TimeoutException();
                    }
                    // Recorded only after the failure check, so a failing command never changes
                    // what later status reads return.
                    lastCommand = Data[0];
                }
            }
        }

        /// <summary>
        /// Steps the machine as AppMain's main loop does until it is idle, and returns its status.
        /// </summary>
        private static byte RunToTheEnd(ObeliskStateMachine machine)
        {
            // The two-minute cap stops a machine that never goes idle from hanging the run; the
            // assertion after the loop then fails instead.
            DateTime until = DateTime.Now.AddMinutes(2);
            while (machine.IsActive && DateTime.Now < until)
            {
                machine.StateMachine();
                Thread.Sleep(1);
            }
            Assert.False(machine.IsActive);
            return machine.GetStatus();
        }

        [Fact]
        public void Write_AllStopThatFails_IsRetried_ThenEndsWithNoPropertyAccess()
        {
            // Every status read answers 1, and command 4 always times out, so the write machine
            // uses up its retries on that command and must end with status 0x10.
            AppMain.falconApi = new FalconApi(new Driver { StatusAfter = command => new byte[] { 1 }, FailingCommand = 4 });
            ObeliskStateMachineWrite machine = new ObeliskStateMachineWrite();
            machine.Start(new ObeliskData(0, new byte[] { 1, 1, 5 }, new byte[16384], 1));

            Assert.Equal(0x10, RunToTheEnd(machine));
        }

        [Fact]
        public void Read_DeviceSilentAfterABlockRequest_EndsWithNoPropertyAccess()
        {
            // prepare read (0x21) gives network mode, the block request (0x23) no answer
            AppMain.falconApi = new FalconApi(new Driver { StatusAfter = command => command == 0x23 ? null : new[] { command == 0x21 ? (byte)0x22 : (byte)0 } });
            ObeliskStateMachineRead machine = new ObeliskStateMachineRead();
            machine.Start(new ObeliskData(0, new byte[] { 1, 1, 5 }, 1));

            Assert.Equal(0x10, RunToTheEnd(machine));
        }

        [Fact]
        public void Retries_AreUsedUpOnTheLastOne()
        {
            Machine machine = new Machine();

            // With 3 retries the first two calls return false and the third returns true, so the
            // count is used up on the last retry itself; setting the count leaves State at 1.
            machine.SetRetries(3);
            Assert.Equal(1, machine.State);
            Assert.False(machine.NextRetry());
            Assert.False(machine.NextRetry());
            Assert.True(machine.NextRetry());

            // With 0 retries the very first call already reports them used up.
            machine.SetRetries(0);
            Assert.True(machine.NextRetry());
        }

        [Fact]
        public void CheckPropertyDataRx_NeedsEnoughBytesOfAFinishedSuccessfulTransfer()
        {
            Machine machine = new Machine();

            // Each case breaks one condition of the passing case at the end: null data, no
            // returnData, 1 byte where 2 are needed, not finished, not successful.
            Assert.False(machine.Check(1, null));
            Assert.False(machine.Check(1, new PropertyData { finished = true, success = true }));
            Assert.False(machine.Check(2, new PropertyData { returnData = new byte[1], finished = true, success = true }));
            Assert.False(machine.Check(1, new PropertyData { returnData = new byte[1], finished = false, success = true }));
            Assert.False(machine.Check(1, new PropertyData { returnData = new byte[1], finished = true, success = false }));
            Assert.True(machine.Check(1, new PropertyData { returnData = new byte[1], finished = true, success = true }));
        }
    }
}
