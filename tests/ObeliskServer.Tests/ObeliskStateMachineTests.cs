using ObeliskServer.FalconInterface;
using Xunit;

namespace ObeliskServer.Tests
{
    /// <summary>
    /// Retry counting and the reply check of the state machines' base, which only error paths
    /// reach.
    /// </summary>
    public class ObeliskStateMachineTests
    {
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
                propData = data;
                return CheckProperyDataRx(minimumBytes);
            }
        }

        [Fact]
        public void Retries_AreUsedUpOnTheLastOne()
        {
            Machine machine = new Machine();

            machine.SetRetries(3);
            Assert.Equal(1, machine.State);
            Assert.False(machine.NextRetry());
            Assert.False(machine.NextRetry());
            Assert.True(machine.NextRetry());

            machine.SetRetries(0);
            Assert.True(machine.NextRetry());
        }

        [Fact]
        public void CheckProperyDataRx_NeedsEnoughBytesOfAFinishedSuccessfulTransfer()
        {
            Machine machine = new Machine();

            Assert.False(machine.Check(1, null));
            Assert.False(machine.Check(1, new PropertyData { finished = true, success = true }));
            Assert.False(machine.Check(2, new PropertyData { returnData = new byte[1], finished = true, success = true }));
            Assert.False(machine.Check(1, new PropertyData { returnData = new byte[1], finished = false, success = true }));
            Assert.False(machine.Check(1, new PropertyData { returnData = new byte[1], finished = true, success = false }));
            Assert.True(machine.Check(1, new PropertyData { returnData = new byte[1], finished = true, success = true }));
        }
    }
}
