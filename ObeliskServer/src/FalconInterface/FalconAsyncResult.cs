/*
 * Wraps a PropertyData as an IAsyncResult for a finished background property read or write:
 * AsyncState hands back that PropertyData, IsCompleted follows its finished flag, and
 * CompletedSynchronously is always false.
 */
using System;
using System.Threading;

namespace ObeliskServer.FalconInterface
{
    /// <summary>
    /// Result of a finished background property read or write. AsyncState is its PropertyData.
    /// </summary>
    public class FalconAsyncResult : IAsyncResult
    {
        private readonly PropertyData propertyData;

        public FalconAsyncResult(PropertyData PropertyData)
        {
            propertyData = PropertyData;
        }

        public object AsyncState
        {
            get { return propertyData; }
        }

        public WaitHandle AsyncWaitHandle
        {
            // Each call returns a new ManualResetEvent created signalled, so a wait on it returns
            // at once.
            get { return new ManualResetEvent(true); }
        }

        public bool CompletedSynchronously
        {
            get { return false; }
        }

        public bool IsCompleted
        {
            get { return propertyData.finished; }
        }
    }
}
