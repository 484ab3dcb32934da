/*
 * Base for step-driven machines that talk to a device by reading and writing properties through
 * AppMain.falconApi. Each start of an async call advances the step with IncOne, or with Inc(4) if
 * starting throws. The completion callback later stores the PropertyData in propData, advances
 * with IncOne on success or IncTwo on failure, and replaces timerAsyncFinished. Subclasses
 * therefore place a waiting state after each starting state and handle success, failure and start
 * errors in the states those advances lead to. They check read results with CheckPropertyDataRx
 * and bound repeats with the retry counter.
 */
using System;
using ObeliskServer.Falcon;
using ObeliskServer.Utilities;
using DotNetUtilities2_0.StateMachines;
using ObeliskServer.FalconInterface;

namespace ObeliskServer
{
    /// <summary>
    /// Basisklasse für ObeliskStateMachines
    /// </summary>
    public class ObeliskStateMachine:DotNetUtilities2_0.StateMachines.StateMachine
    {
        protected const byte PropId_Data = 160;
        protected const byte PropId_KnxPc = 161;
        protected const byte PropId_PcKnx = 162;

        protected int nominalBytesCount = 11072;//default für alle Machines die nicht in einer überschrieben werden.
        
        /// <summary>
        /// Standardwert für die Anzahl der Datenblöcke die an den KNX übertragen werden sollen.
        /// </summary>
        protected const int nominalBlocks = 50;
        
        protected ObeliskData obeliskData;
        
        protected bool running;

        protected PropertyData propData;

        /// <summary>
        /// Set by SetRetryCount and counted down by IncRetries, which reports true once it reaches
        /// zero or below: after SetRetryCount(3) the third IncRetries call returns true.
        /// </summary>
        protected int retryCounter;

        protected StateMachineTimer timerAsyncFinished;



        public bool LogStateMachine { get; set; }
        
        
        public ObeliskStateMachine()
        {
        }

        protected void Start()
        {
            running = true; 
        
        }

        /// <summary>
        /// Resets the step via Zero and clears running; always returns true.
        /// </summary>
        public virtual bool Stop()
        {
            this.Zero();
            running = false;

            return true;
        
        }
        
        /// <summary>
        /// The base version reports 0; subclasses override it to report their own status.
        /// </summary>
        public virtual byte GetStatus()
        { 
            return 0;
        }


        public virtual void StateMachine() { }

        protected void SetRetryCount(int Retries)
        {
            retryCounter = Retries;
            this.IncOne();
        }
        protected bool IncRetries()
        {
            retryCounter--;
            return retryCounter <= 0;
        }

        protected void ReadPropertyAsync(int PropertyId, int Index)
        {
            this.ReadPropertyAsync(PropertyId, PropertyTypes.PT_GENERIC_10, Index);

        }
        protected void ReadPropertyAsync(int PropertyId)
        {
            this.ReadPropertyAsync(PropertyId, PropertyTypes.PT_GENERIC_10, 1);
        }
        /// <summary>
        /// The step is advanced only after the start call returns, so a throwing start skips that
        /// advance and jumps with Inc(4) instead.
        /// </summary>
        protected void ReadPropertyAsync(int PropertyId, PropertyTypes PropertyType, int Index)
        {
            try
            {

                AppMain.falconApi.BeginPropertyValueReadAsync(PropertyId, PropertyType, Index, ReadPropertyAsyncFinished);
                this.IncOne();
           
            }
            catch (Exception e)
            { //fehler beim Starten
                this.Inc(4);
            }

        }
        private void ReadPropertyAsyncFinished(IAsyncResult Result)
        {
            // propData is replaced on every completion, so CheckPropertyDataRx always sees the
            // result of the last finished call. A missing PropertyData counts as a failure.
            propData = Result.AsyncState as PropertyData;
            if (propData != null && propData.success)
            {//erfolgreich gelesen
                this.IncOne();
            }
            else
            {//Fehler beim Lesen
                this.IncTwo();
            }

            // A new timer instance replaces the previous one on every completion, successful or
            // not.
            this.timerAsyncFinished = new StateMachineTimer(); 
            
        }

        /// <summary>
        /// Schreibt max. 10 Bytes
        /// </summary>
        protected void WritePropertyAsync(int PropertyId, params byte[] Data)
        {
            WritePropertyAsync(PropertyId, 1, Data);
        }

        /// <summary>
        /// Schreibt max. 10 Bytes
        /// </summary>
        protected void WritePropertyAsync(int PropertyId, int Index, byte[] Data)
        {
            byte[] dataTemp;
            // Shorter arrays are copied into a zero-filled 10-byte buffer, e.g. {1, 2} becomes {1,
            // 2, 0, 0, 0, 0, 0, 0, 0, 0}; arrays of 10 or more bytes are passed as they are.
            if (Data.Length < 10)
            {
                dataTemp = new byte[10];
                for (int i = 0; i < Data.Length; i++)
				{
                      dataTemp[i] = Data[i];  
				}

            }
            else
            {
                dataTemp = Data; 
            }

            WritePropertyAsync(PropertyId, PropertyTypes.PT_GENERIC_10, Index, dataTemp);
        }

        /// <summary>
        /// Writes at index 1 with the given property type and no padding.
        /// </summary>
        protected void WritePropertyAsync(int PropertyId, PropertyTypes PropertyType, byte[] Data)
        {
            WritePropertyAsync(PropertyId, PropertyType, 1, Data);

        }
        protected void WritePropertyAsync(int PropertyId, PropertyTypes PropertyType, int Index, byte[] Data)
        {
            try
            {

                AppMain.falconApi.BeginPropertyValueWriteAsync(PropertyId, PropertyType, Index, Data, WritePropertyAsyncFinished);
                this.IncOne();
            }
            catch (Exception e)
            { //fehler beim Starten
                this.Inc(4);
            }

        }
        private void WritePropertyAsyncFinished(IAsyncResult Result)
        {
            propData = Result.AsyncState as PropertyData;
            // Unlike the read callback, a write also needs finished set before it counts as
            // success.
            if (propData != null && propData.success && propData.finished)
            {//erfolgreich geschrieben
                this.IncOne();
            }
            else
            {//Fehler beim Schreiben
                this.IncTwo();
            }

            this.timerAsyncFinished = new StateMachineTimer();
        }

        /// <summary>
        /// Prüft ob Propertydaten (ByteRx) Rx vorhanden und fehlerfrei sind
        /// </summary>
        /// <param name="MinimumBytesReceived">Mindestanzahl empfangener Bytes</param>
        /// <returns>false: wenn fehler</returns>
        protected bool CheckPropertyDataRx(int MinimumBytesReceived)
        {
            // Rejects a missing result or fewer than MinimumBytesReceived bytes first, then any
            // result that is not both finished and successful.
            if (propData == null || propData.returnData == null || propData.returnData.Length < MinimumBytesReceived)
            { 
                return false;
            }

            if (!propData.finished || !propData.success)
            {
                return false;
            }
            
            
            return true;
        }


        /// <summary>
        /// Writes to the log file only while LogStateMachine is true; subclasses may override this.
        /// </summary>
        protected virtual void LogIfEnabled(string text)
        {

            if (LogStateMachine)
            {
                LogFile.LogString(text);
            }

        }



    }
}
