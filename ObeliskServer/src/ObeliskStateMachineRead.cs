/*
 * Drives a polled state machine that copies a device's storage into obeliskData.data over property
 * access. Start opens a Falcon session and enters BEGIN. Each later StateMachine call handles only
 * the current State, with numbered sub-states that first set a retry budget, then issue a request,
 * check the reply, advance, or use up a retry and wait PropertyInterval. The sequence checks the
 * idle status (property 161), sends an all-stop first if needed, writes command 0x21 to the
 * command register (162), and polls until the status reports LAN mode. It then requests blocks
 * with command 0x23, reads each block header from the status reply, and reads the data property
 * (160) in 10-byte chunks. Every outcome, success or error, sets errorCode and passes through
 * CLOSE_ACCESS before STOPPED.
 */
using System;
using DotNetUtilities2_0.StateMachines;

namespace ObeliskServer
{
    public class ObeliskStateMachineRead : ObeliskStateMachine
    {
        // States
        private const int BEGIN = 10;
        /// <summary>
        /// Start of the all-stop sequence. The +1 to +5 sub-states send command 4 and then wait for
        /// the idle status in ALL_STOP_READ_MODE.
        /// </summary>
        private const int ALL_STOP = 10000;
        private const int ALL_STOP_READ_MODE = 10010;
        /// <summary>
        /// Shared wait states: RETRY_THEN_WITH_WAIT_TIMER uses up one retry before waiting, and
        /// WITH_WAIT_TIMER only waits. Both continue at waitReturnState.
        /// </summary>
        private const int RETRY_THEN_WITH_WAIT_TIMER = 64000;
        private const int WITH_WAIT_TIMER = 64010;
        /// <summary>
        /// END and the three error states that follow only set errorCode and go to CLOSE_ACCESS.
        /// </summary>
        private const int END = 65000;
        private const int NO_PROPERTY_ACCESS = 65010;
        private const int LAN_MODE_ERROR = 65011;
        private const int BLOCK_ERROR = 65012;
        private const int CLOSE_ACCESS = 65100;
        private const int STOPPED = 65110;

        // Properties
        private const int PROP_READ_STORAGE_DATA = 160;
        /// <summary>
        /// The status byte read after each command. 0 means idle, and the values checked in states
        /// 40 and 118 mark the progress of a transfer.
        /// </summary>
        private const int PROP_PROGRAM_MODE_ACTIVE = 161;
        /// <summary>
        /// Commands are written here as one or two bytes: 0x21 to prepare, 0x23 plus area for the
        /// next block, 4 for all-stop.
        /// </summary>
        private const int PROP_COMMAND_REGISTER = 162;

        public ObeliskStateMachineRead()
            : base()
        {
        }

        // true = No Propery access everything is faked
        // Be sure that this setting is false before release
        // ONLY FOR TESTING !!!
        private readonly bool OnlyTesting = false;
        /// <summary>
        /// Counter used only by StateMachine_Test.
        /// </summary>
        private int test;

        // Interner Datenpuffer
        private int bytesRead;
        /// <summary>
        /// Convert.ToUInt16 throws an OverflowException if more than 65535 bytes have been counted.
        /// </summary>
        public ushort BytesRead { get { return Convert.ToUInt16(this.bytesRead); } }

        private StateMachineTimer timer1;
        /// <summary>
        /// Sent in the upper four bits of GetStatus. It is reset to None at Start and overwritten
        /// by the terminal states.
        /// </summary>
        private ErrorCodesRead errorCode;
        /// <summary>
        /// Taken from each block header in state 120. State 150 then flips it between 0 and 1 for
        /// the next block request.
        /// </summary>
        private int blockArea;
        private int blockCtr;
        private bool lastBlock;
        /// <summary>
        /// Offset into obeliskData.data where the current block starts. It is taken from header
        /// bytes 2 and 3.
        /// </summary>
        private int startAdressInBlock;
        private int bytesInBlock;
        /// <summary>
        /// Property index of the next 10-byte chunk. It starts at 1 for area 0 and at 51 for area
        /// 1.
        /// </summary>
        private int indexCount;
        /// <summary>
        /// Bytes of the current block copied so far, compared with bytesInBlock in state 141.
        /// </summary>
        private int byteCtr;
        private int obeliskAdress;
        /// <summary>
        /// The state that the shared wait states jump to when their timer has elapsed.
        /// </summary>
        private int waitReturnState;

        /// <summary>
        /// Only allowed while State is 0, so a running read cannot be restarted. The caller's
        /// ObeliskData gets a new 16384-byte buffer each time, so earlier contents are lost.
        /// </summary>
        public void Start(ObeliskData Data)
        {
            if(this.State != 0)
            {
                throw new Exception("State machine läuft schon");
            }
            this.obeliskData = Data;
            this.obeliskData.data = new byte[16384];
            // Bit 0 of the flags turns on logging for this run.
            this.LogStateMachine = (this.obeliskData.flags & 0x01) != 0;

            this.bytesRead = 0;
            // In test mode the buffer is filled with 0, 1, ..., 255 repeating, and nothing is
            // started. State stays 0.
            if (this.OnlyTesting)
            {
                this.obeliskData.data = new byte[16384];
                byte j = 0;
                for (int i = 0; i < this.obeliskData.data.Length; i++)
                {
                    this.obeliskData.data[i] = j++;
                }
                return;
            }

            try
            {
                // The session is opened with library MaxRetries 1, because the retrying is done by
                // this state machine.
                AppMain.falconApi.OpenPropertyConnectionless(DotNetUtilities.Helpers.EibHelper.UShortToAdressString(this.obeliskData.physicalAdress), 1);                
                this.errorCode = ErrorCodesRead.None;
                this.Set(BEGIN);
                this.Start();
            }
            catch(Exception Ex)
            {
                // If opening fails, no state is set. The machine stays idle and the caller gets
                // the exception.
                this.errorCode = ErrorCodesRead.NoPropertyAccess;
                throw Ex;
            }

        }

        /// <summary>
        /// Bit 0 is set while the machine is active. The error code goes in bits 4 to 7, so an
        /// active run with a code of value 2 gives 0x21. Code values above 15 would lose their high
        /// bits in the byte cast.
        /// </summary>
        public override byte GetStatus()
        {
            byte tStatus = 0;

            if (IsActive)
            {
                tStatus |= 0x01;
            }

            // Shifts the error code into the upper four bits.
            tStatus |= (byte)((byte)this.errorCode << 4);

            return tStatus;
        }



        public override void StateMachine()
        {
            if (this.OnlyTesting)
            {
                this.StateMachine_Test();
                return;
            }

            this.StateMachine_Read();
        }

        /// <summary>
        /// Consumes one retry first. When the retries are used up, the run ends in NO_PROPERTY_ACCESS
        /// instead of waiting.
        /// </summary>
        private void GotoRetryThenWithWaitTimer(int ReturnState)
        {
            this.waitReturnState = ReturnState;
            this.Set(RETRY_THEN_WITH_WAIT_TIMER);
        }

        /// <summary>
        /// Waits PropertyInterval without touching the retry counter, then continues at
        /// ReturnState.
        /// </summary>
        private void GotoWithWaitTimer(int ReturnState)
        {
            this.waitReturnState = ReturnState;
            this.Set(WITH_WAIT_TIMER);
        }


        private void StateMachine_Read()
        {

            // i1 is the copy loop index. maxTransferBytes holds the retry count in state 30 and
            // the chunk size in state 140.
            int i1, maxTransferBytes;        // Anzahl der in diesem Schritt zu Übertragenden Bytes

            switch(this.State)
            {
                // Each phase starts with a state that only sets its retry budget. Here the idle
                // check gets 1 retry.
                case BEGIN:
                    this.SetRetryCount(1);
                    return;

                case 11:
                    this.ReadPropertyAsync(PROP_PROGRAM_MODE_ACTIVE);
                    return;

                case 13:
                    // A missing or too-short reply goes to 15, which uses up the retry. Since the
                    // budget is 1, a second failure ends in NO_PROPERTY_ACCESS.
                    if (this.CheckPropertyDataRx(1))
                    {
                        if (this.propData.returnData[0] == 0)
                        {
                            this.LogIfEnabled("Jahresuhr ist im Idle -> Weiter");
                            this.GotoWithWaitTimer(20);
                        }
                        else
                        {
                            this.LogIfEnabled("Jahresuhr nicht im Idle -> \"All Stop\" senden");
                            // A non-zero status sends an all-stop first. BEGIN is passed along as
                            // the second argument of Set.
                            this.Set(ALL_STOP, BEGIN);
                        }
                    }
                    else
                    {
                        this.Set(15);
                    }
                    return;

                case 14:
                    this.IncOne();
                    return;

                case 15:
                    this.GotoRetryThenWithWaitTimer(11);
                    return;

                case 20:
                    // The prepare command gets 3 attempts.
                    this.SetRetryCount(3);
                    return;

                case 21:
                    this.LogIfEnabled("\"PrepareWriteData\" wurde gesendet");
                    // Writes command 0x21 to the command register.
                    this.WritePropertyAsync(PROP_COMMAND_REGISTER, new byte[] { 0x21 });
                    return;

                case 23:
                    this.GotoWithWaitTimer(30);
                    return;

                case 24:
                    this.IncOne();
                    return;

                case 25:
                    this.GotoRetryThenWithWaitTimer(21);
                    return;

                case 30:
                    // Retry-Wert entsprechend der PropertyInterval setzen
                    maxTransferBytes = 6000 / this.obeliskData.PropertyInterval;
                    if (maxTransferBytes > 15)
                    {
                        maxTransferBytes = 15;
                    }
                    this.SetRetryCount(maxTransferBytes);
                    return;

                case 31:
                    this.LogIfEnabled("Lese Antwort auf \"PrepareDataRead\"");
                    this.ReadPropertyAsync(PROP_PROGRAM_MODE_ACTIVE);
                    return;

                case 33:
                    if (this.CheckPropertyDataRx(1))
                    {
                        this.Set(40);
                    }
                    else
                    {
                        this.Set(35);
                    }
                    return;

                case 34:
                    this.IncOne();
                    return;

                case 35:
                    this.GotoRetryThenWithWaitTimer(31);
                    return;

                case 40:
                    // 0x21 means the device is still preparing, so it costs a retry. 0x22 means
                    // LAN mode and block reading begins. 0x27 is a mode-switch error. Any other
                    // value also costs a retry.
                    if (this.propData.returnData[0] == 0x21)
                    {
                        this.LogIfEnabled("Jahresuhr ist noch im \"PrepareDataRead\"");
                        this.GotoRetryThenWithWaitTimer(31);
                    }
                    else if (this.propData.returnData[0] == 0x22)
                    {
                        this.LogIfEnabled("Jahresuhr ist im Lan-Mode");
                        this.GotoWithWaitTimer(90);
                    }
                    else if (this.propData.returnData[0] == 0x27)
                    {
                        this.LogIfEnabled("Fehler beim Umschalten der Jahresuhr in den Lan-Mode");
                        this.Set(LAN_MODE_ERROR);
                    }
                    else
                    {
                        this.GotoRetryThenWithWaitTimer(31);
                    }
                    return;

                case 90:
                    // Every transfer starts by requesting area 0 with the block counter at zero.
                    this.blockArea = 0;
                    this.blockCtr = 0;
                    this.Set(100);
                    return;

                case 100:
                    this.SetRetryCount(3);
                    return;

                case 101:
                    this.LogIfEnabled("\"ReadNextBlock\" wurde gesendet mit BlockArea: " + this.blockArea.ToString() + " - Aktueller Block: " + this.blockCtr.ToString());
                    // The next-block command carries the area to read as its second byte.
                    this.WritePropertyAsync(PROP_COMMAND_REGISTER, new byte[] { 0x23, (byte)this.blockArea });
                    return;

                case 103:
                    this.GotoWithWaitTimer(110);
                    return;

                case 104:
                    this.IncOne();
                    return;

                case 105:
                    this.GotoRetryThenWithWaitTimer(101);
                    return;

                case 110:
                    this.Set(111);
                    return;

                case 111:
                    this.LogIfEnabled("Lese Antwort auf \"Nächsten Block auslesen\"");
                    this.ReadPropertyAsync(PROP_PROGRAM_MODE_ACTIVE);
                    return;

                case 113:
                    if (this.CheckPropertyDataRx(1))
                    {
                        this.Set(118);
                    }
                    else
                    {
                        this.Set(115);
                    }
                    return;

                case 114:
                    this.IncOne();
                    return;

                case 115:
                    // A failed read of the status here uses up a retry before it polls again.
                    this.GotoRetryThenWithWaitTimer(111);
                    return;

                case 118:
                    // 0x25 and 0x26 both mean the header is ready, and 0x26 marks the last block.
                    // 0x24 triggers an all-stop that ends in BLOCK_ERROR. 0x23 and all other
                    // values only wait and poll again, without using up a retry.
                    if (this.propData.returnData[0] == 0x25)
                    {
                        this.lastBlock = false;
                        this.Set(120);
                    }
                    else if (this.propData.returnData[0] == 0x26)
                    {
                        this.lastBlock = true;
                        this.Set(120);
                    }
                    else if (this.propData.returnData[0] == 0x24)
                    {
                        this.LogIfEnabled("Fehler im aktuellen Datenblock. Übertragung wird abgebrochen");
                        this.Set(ALL_STOP, BLOCK_ERROR);
                    }
                    else if (this.propData.returnData[0] == 0x23)
                    {
                        this.GotoWithWaitTimer(111);
                    }
                    else
                    {
                        this.GotoWithWaitTimer(111);
                    }
                    return;

                case 120:
                    // The header needs 6 bytes: byte 1 is the area, bytes 2 and 3 the start
                    // address, bytes 4 and 5 the length, both big-endian. For example, {0x26, 1,
                    // 0x01, 0x00, 0x00, 0x64} gives area 1, start 256 and 100 bytes.
                    if (this.CheckPropertyDataRx(6))
                    {
                        this.blockArea = this.propData.returnData[1];
                        this.startAdressInBlock = this.propData.returnData[2] * 256 + this.propData.returnData[3];
                        this.bytesInBlock = this.propData.returnData[4] * 256 + this.propData.returnData[5];
                        // Rejects blocks that would go past the end of the 16384-byte buffer. In
                        // the example, 256 + 100 fits. The same block starting at 16300 would not.
                        if (this.startAdressInBlock + this.bytesInBlock > this.obeliskData.data.Length)
                        {
                            this.LogIfEnabled("Blockgrenzen außerhalb des Datenpuffers. Übertragung wird abgebrochen");
                            this.Set(NO_PROPERTY_ACCESS);
                            return;
                        }
                        this.indexCount = 1;
                        // Area 1 reads start at property index 51 instead of 1.
                        if (this.blockArea == 1)
                        {
                            this.indexCount += 50;
                        }

                        this.blockCtr++;
                        this.byteCtr = 0;
                        this.obeliskAdress = this.startAdressInBlock;
                        this.GotoWithWaitTimer(130);
                    }
                    else
                    {
                        this.Set(NO_PROPERTY_ACCESS);                        
                    }
                    return;

                case 130:
                    this.SetRetryCount(3);
                    return;

                case 131:
                    this.LogIfEnabled("Lese Daten Property Index: " + this.indexCount.ToString());
                    // Reads one chunk of the data property at the current index.
                    this.ReadPropertyAsync(PROP_READ_STORAGE_DATA, this.indexCount);
                    return;

                case 133:
                    if (this.CheckPropertyDataRx(10))
                    {
                        this.Set(140);
                    }
                    else
                    {
                        this.Set(135);
                    }
                    return;

                case 134:
                    this.IncOne();
                    return;

                case 135:
                    this.LogIfEnabled("Lese Daten Property fehlgeschlagen.");
                    this.GotoRetryThenWithWaitTimer(131);
                    return;

                case 140:
                    // Copies at most 10 bytes per reply, and fewer for the final chunk. With 25
                    // bytes in the block and 20 done, only 5 are copied.
                    maxTransferBytes = this.bytesInBlock - this.byteCtr;
                    if(maxTransferBytes > 10)
                    {
                        maxTransferBytes = 10;
                    }

                    for (i1 = 0; i1 < maxTransferBytes; i1++)
                    {
                        this.obeliskData.data[this.obeliskAdress + i1] = this.propData.returnData[i1];
                    }
                    this.bytesRead += maxTransferBytes;
                    this.byteCtr += maxTransferBytes;
                    this.obeliskAdress += maxTransferBytes;


                    this.indexCount++;
                    this.IncOne();
                    return;

                case 141:
                    // Block done once all its bytes are copied. After index 100 the reads stop
                    // with NO_PROPERTY_ACCESS, which allows 100 chunks (1000 bytes) in area 0 but
                    // only 50 (500 bytes) in area 1.
                    if (this.byteCtr >= this.bytesInBlock)
                    {
                        this.GotoWithWaitTimer(150);
                    }
                    else if(this.indexCount > 100)
                    {
                        this.Set(NO_PROPERTY_ACCESS);
                    }
                    else
                    {
                        this.GotoWithWaitTimer(130);
                    }
                    return;

                case 150:
                    // After the last block the run ends. Otherwise the next request asks for the
                    // other area than the one in the header just read.
                    if (this.lastBlock)
                    {
                        this.Set(200);
                    }
                    else
                    {
                        if (this.blockArea == 0)
                        {
                            this.blockArea = 1;
                        }
                        else
                        {
                            this.blockArea = 0;
                        }
                        this.Set(100);
                    }
                    return;


                case 200:
                    this.Set(END);
                    return;


                // ########## ALL STOP ###############
                case ALL_STOP:
                    // The all-stop command gets 3 attempts.
                    this.SetRetryCount(3);
                    return;

                case ALL_STOP + 1:
                    // Sends command 4, the all-stop.
                    this.WritePropertyAsync(PROP_COMMAND_REGISTER, new byte[] { 4 });
                    return;

                case ALL_STOP + 3:
                    this.GotoWithWaitTimer(ALL_STOP_READ_MODE);
                    return;

                case ALL_STOP + 4:
                    this.IncOne();
                    return;

                case ALL_STOP + 5:
                    this.LogIfEnabled("Fehler beim Senden von \"All Stop\" -> Wiederholen");
                    this.GotoRetryThenWithWaitTimer(ALL_STOP + 1);
                    return;

                case ALL_STOP_READ_MODE:
                    // Up to 10 failed status reads are allowed while waiting for the device to
                    // become idle.
                    this.SetRetryCount(10);
                    return;

                case ALL_STOP_READ_MODE + 1:
                    this.ReadPropertyAsync(PROP_PROGRAM_MODE_ACTIVE);
                    return;

                case ALL_STOP_READ_MODE + 3:
                    if (this.CheckPropertyDataRx(1))
                    {
                        if (this.propData.returnData[0] == 0)
                        {
                            // A non-zero status polls again without using a retry. Once the status
                            // is 0, the run continues at StateSaved1.
                            this.GotoWithWaitTimer(this.StateSaved1);
                        }
                        else
                        {
                            this.GotoWithWaitTimer(ALL_STOP_READ_MODE + 1);
                        }
                    }
                    else
                    {
                        this.Set(ALL_STOP_READ_MODE + 5);
                    }
                    return;

                case ALL_STOP_READ_MODE + 4:
                    this.IncOne();
                    return;

                case ALL_STOP_READ_MODE + 5:
                    this.GotoRetryThenWithWaitTimer(ALL_STOP_READ_MODE + 1);
                    return;



                case RETRY_THEN_WITH_WAIT_TIMER:
                    // IncRetries returning true ends the run as NO_PROPERTY_ACCESS, whatever phase
                    // was retrying.
                    if (this.IncRetries())
                    {
                        this.LogIfEnabled("Retry-Zähler abgelaufen. State-Machine wird beendet");
                        this.Set(NO_PROPERTY_ACCESS);
                    }
                    else
                    {
                        this.Set(WITH_WAIT_TIMER);
                    }
                    return;

                case WITH_WAIT_TIMER:
                    // A fresh timer is created on each entry, so each wait is measured from this
                    // point.
                    this.timer1 = new StateMachineTimer(this);
                    return;

                case WITH_WAIT_TIMER + 1:
                    // Either timerAsyncFinished or timer1 reaching PropertyInterval ends the wait.
                    // If both elapse, the same return state is set twice.
                    if (this.timerAsyncFinished != null)
                    {
                        if (this.timerAsyncFinished.Elapsed(this.obeliskData.PropertyInterval))
                        {
                            this.Set(this.waitReturnState);
                        }
                    }

                    if (this.timer1.Elapsed(this.obeliskData.PropertyInterval))
                    {
                        this.Set(this.waitReturnState);
                    }
                    return;

                // After success, errorCode is reset to None, even if an earlier all-stop took
                // place.
                case END:
                    this.LogIfEnabled("State-Machine erfolgreich beendet");

                    this.errorCode = ErrorCodesRead.None;
                    this.Set(CLOSE_ACCESS);
                    return;

                case NO_PROPERTY_ACCESS:
                    this.errorCode = ErrorCodesRead.NoPropertyAccess;
                    this.Set(CLOSE_ACCESS);
                    return;

                case LAN_MODE_ERROR:
                    this.errorCode = ErrorCodesRead.NotAbleToEnterLanMode;
                    this.Set(CLOSE_ACCESS);
                    return;

                case BLOCK_ERROR:
                    this.errorCode = ErrorCodesRead.WrongDataReceived;
                    this.Set(CLOSE_ACCESS);
                    return;

                case CLOSE_ACCESS:
                    // Every outcome closes the Falcon session here, so the next Start can open a
                    // new one.
                    AppMain.falconApi.ClosePropertyAccess();
                    this.Set(STOPPED);
                    return;

                case STOPPED:
                    // Called once the machine is done, so Start's check for State 0 can pass
                    // again.
                    this.Zero();

                    return;

                default:
                    break;
            }

        }



        /// <summary>
        /// Runs without any bus access. State 101 adds 10 per call until 11000, which takes 1100
        /// calls, and then stops.
        /// </summary>
        private void StateMachine_Test()
        {
            switch (this.State)
            {
                case BEGIN:
                    this.State = 100;
                    return;

                case 100:
                    this.test = 0;
                    this.State++;
                    return;

                case 101:
                    this.test += 10;
                    if (this.test >= 11000)
                    {
                        this.State++;
                    }
                    return;

                case 102:
                    this.State = END;
                    return;

                case END:
                    this.Stop();
                    return;

                case 0:
                    break;

                default:
                    this.Stop();
                    break;
            }
        }


        protected override void LogIfEnabled(string text)
        {
            // Prefixes every message so the read machine's entries can be told apart in the shared
            // log.
            base.LogIfEnabled("State-MachineRead: " + text);
        }
    }
}
