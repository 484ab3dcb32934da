namespace ObeliskServer {
    using System;
    using System.Threading;

    using EIBA.Interop.Falcon;

    using ObeliskServer.Falcon;
    using DotNetUtilities.Helpers;
    using DotNetUtilities2_0.StateMachines;

    /// <summary>
    /// State-maschine for Writing to Obelisk-Datalogger
    /// </summary>
    public class ObeliskStateMachineWrite : ObeliskStateMachine {

        #region Constants and Fields

        /// <summary>
        /// Only testing
        /// </summary>
        private readonly bool OnlyTesting;

        /// <summary>
        /// Test
        /// </summary>
        private int test;

        /// <summary>
        /// Count bytes already writen to datalogger
        /// </summary>
        private int bytesWritten; // 0..7200: Max count of bytes can be written (NominalBytesCount)

        /// <summary>
        /// Errror Cods of transfering
        /// </summary>
        private ErrorCodesWrite errorCode; // Errorcode for obelisk-status

        /// <summary>
        /// Optimize the transfer
        /// </summary>
        private bool Optimize;

        /// <summary>
        /// Only datalogger program items
        /// </summary>
        private bool OnlyPrograms;

        /// <summary>
        /// Timer 1 for waiting
        /// </summary>
        private StateMachineTimer timer1;
        
        /// <summary>
        /// Timer 2 for waiting
        /// </summary>
        private StateMachineTimer timer2;

        /// <summary>
        /// TimeSpan of transfering
        /// </summary>
        private DateTime dtStart;

        #endregion

        /// <summary>
        /// Block area: 0 -> Obelisk Blocks 0-49, 1 -> Obelisk Blocks 50-99
        /// </summary>
        private int blockArea;

        /// <summary>
        /// Obelisk-Block-Counter: 0..49 (or relativ 0..99)
        /// </summary>
        private int blockCtr;

        /// <summary>
        /// Folg-Adress im Paket: 0..99 (min. 0, max 99)
        /// </summary>
        private int byteCtr;

        /// <summary>
        /// Start-Count of bytes in actual block frame: 0 or 500 for segment-mode
        /// </summary>
        private int byteCtrStart;

        /// <summary>
        /// Index-Wert für den Property-Index: 0..99 (min. 1, max 100)
        /// </summary>
        private int propIndex;

        /// <summary>
        /// Transmit-Index of the datalogger
        /// </summary>
        private int transmitAdress;

        /// <summary>
        /// ObRead-Startindex
        /// </summary>
        protected int indexStart;

        /// <summary>
        /// Anzahl der zu übertragenden Daten
        /// </summary>
        protected int indexCount;

        /// <summary>
        /// Anfangs-Adresse im aktuellen Block: 0..9
        /// </summary>
        protected int startAdressInBlock;

        /// <summary>
        /// Bytes im Block bereits gesetzt (inkl. startAdressInBlock): startAdressInBlock..10
        /// </summary>
        protected int bytesInBlock;

        /// <summary>
        /// Obelisk Start-Adresse
        /// </summary>
        protected int obeliskAdress;

        /// <summary>
        /// letzter Block im aktuellen Datenpaket: true/false
        /// </summary>
        protected bool lastBlock;

        /// <summary>
        /// Anzahl der still-zu-übertragenden Datenbytes
        /// </summary>
        protected int transmitCountBytes;

        /// <summary>
        /// Value for specialBlockValue-Transmission
        /// </summary>
        protected byte specialBlockValue;

        /// <summary>
        /// Start Kalender-Adress for special write commands
        /// </summary>
        protected ushort startPointer;

        /// <summary>
        /// Anzahl der Zu-änderden Schaltzeiten
        /// </summary>
        protected byte schaltzeitCount;

        /// <summary>
        /// Key-Wert, um zum aktuellen State zurück zu springen wird immer zur Fehler-Funktion gegangen
        /// </summary>
        private int waitReturnState;

        /// <summary>
        /// Key-Wert, um bei leerem Retryzähler den nächsten State anzuspringen
        /// </summary>
        private int retriesElapsedState;

        /// <summary>
        /// Data-Block
        /// </summary>
        private byte[] block = new byte[10];

        #region Constructors

        /// <summary>
        /// Konstruktor
        /// </summary>
        public ObeliskStateMachineWrite() {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets BytesTransmitted.
        /// </summary>
        public ushort BytesTransmitted {
            // Throws OverflowException if bytesWritten goes above 65535; the optimized steps add
            // indexCount * 10, so this stays at most a few hundred above the image size.
            get { return Convert.ToUInt16(this.bytesWritten); }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Startet die Statemachine
        /// </summary>
        /// <param name="Data"> Data with data, step-size, start-adress </param>
        /// <exception cref="Exception"> Wenn bereits ein Vorgang läuft wird eine Ausnahme geworfen </exception>
        public void Start(ObeliskData Data) {
            // Only an idle machine (state 0) may be restarted; a second Start while a transfer is
            // running would overwrite obeliskData and the counters mid-transfer.
            if (this.State != 0) {
                throw new Exception("State machine läuft schon");
            }

            this.obeliskData = Data;

            // Flag bits: 1 turns on logging, 2 turns on the repeated-block and
            // empty-switching-time shortcuts, 4 sends only the program area starting at byte 2816.
            this.LogStateMachine = (this.obeliskData.flags & 1) != 0;
            this.Optimize = (this.obeliskData.flags & 2) != 0;
            this.OnlyPrograms = (this.obeliskData.flags & 4) != 0;

            // Reset before opening the connection so BytesTransmitted reads 0 even when opening
            // fails.
            this.bytesWritten = 0;

            // Obelisk ansprechen und entsprechend die State-Machine starten.
            if (!this.OnlyTesting) {
                // If opening the property connection throws, errorCode is set so GetStatus reports
                // the failure, and the exception still reaches the caller.
                try {
                    // Versuche Property-Zugriff herzustellen
                    AppMain.falconApi.OpenPropertyConnectionless(
                        EibHelper.UShortToAdressString(this.obeliskData.physicalAdress), 1);
                    this.errorCode = ErrorCodesWrite.None;
                    // Falls klappt Merke Zeit für die Dauer
                    this.dtStart = DateTime.Now;
                    
                    // Entry state 10; the write sequence begins by checking that the clock is
                    // idle.
                    this.Set(10);

                    this.Start();
                }
                catch (Exception e) {

                    // Falls nicht klappt Fehler setzen und Exception weiterleiten
                    this.errorCode = ErrorCodesWrite.NoPropertyAccess;
                    throw e;
                }
            }

            // In test mode no connection is opened and the state is left as it was;
            // StateMachine_Test only moves forward from state 100.
            this.Start();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets Status of Obelisk Device
        /// </summary>
        /// <returns> byte: Bit Zero: Active -> 0: not Active 1: Active,
        /// Bits four to 7: Errors-> 0: None, 1: Can not bring into Idle, 2: Can not bring into Lan-Mode
        /// </returns>
        public override byte GetStatus() {
            byte e = 0;

            if (this.IsActive) {
                e |= 1;
            }
            // The error code sits in the upper nibble. For example, code 2 while active gives
            // 0x21. Codes above 15 would shift out of the byte.
            e |= (byte)((byte)this.errorCode << 4);

            return e;
        }

        /// <summary>
        /// State machine for reading Obelisk
        /// </summary>
        public override void StateMachine() {
            if (this.OnlyTesting) {
                this.StateMachine_Test();
            }
            else {
                this.StateMachine_Write();
            }
        }

        #endregion

        /// <summary>
        /// Every failed send or read goes through state 64000, which uses up one retry. When the
        /// count runs out, the machine ends in 65010 and RetriesElapsed is not used.
        /// </summary>
        private void GotoRetryThenWithWaitTimer(int ReturnState, int RetriesElapsed) {
            this.waitReturnState = ReturnState;
            this.retriesElapsedState = RetriesElapsed;
            this.Set(64000);
        }

        private void GotoRetryThenWithWaitTimer(int ReturnState) {
            this.GotoRetryThenWithWaitTimer(ReturnState, -1);
        }

        /// <summary>
        /// Every transition that waits between bus requests goes through states 64010 and 64011,
        /// which pause for PropertyInterval before jumping to ReturnState.
        /// </summary>
        private void GotoWithWaitTimer(int ReturnState) {
            this.waitReturnState = ReturnState;
            this.Set(64010);
        }

        /// <summary>
        /// State machine for writing to Obelisk
        /// </summary>
        private void StateMachine_Write() {

            // States are numbered in groups. A gap after a send or read state (for example 12 or
            // 22) is taken by the base class while the asynchronous request runs. It then resumes
            // at the next number for success, +2 for a wait or poll, or +4 for failure.
            switch (this.State) {
                case 0: // Startwert
                    break;
                case 10: // Retry-Zählerwert setzen
                    this.SetRetryCount(3);
                    break;
                case 11: // Status-Abfrage Startwert = 0 oder Set-Zeit (Systemzeit) -> 1261 Idle
                    this.LogIfEnabled("Status der Uhr lesen");
                    // Property 161 holds the clock's transfer status: 0 idle, 1 PrepareWrite, 2
                    // LAN mode, 0x10 transferring, 0x11 error, 0x12 block done, 0x14 last block.
                    this.ReadPropertyAsync(PropId_KnxPc);
                    break;
                case 13: // Antwort erwarten
                    if (this.CheckPropertyDataRx(1)) {
                        if (this.propData.returnData[0] == 0) {
                            this.LogIfEnabled("Jahresuhr ist im Idle -> Weiter");
                            this.GotoWithWaitTimer(20);
                        }
                        else {
                            this.LogIfEnabled(
                                "Jahresuhr nicht im Idle -> \"All Stop\" senden und nochmal von vorne");
                            // Sends "All Stop". StateSaved1 = 20 marks the state to return to once
                            // the clock reports idle, which skips the idle check that failed here.
                            this.Set(10000, 20);
                        }
                    }
                    else {
                        this.LogIfEnabled("Fehlerhafte Property-Daten empfangen");
                        this.Set(15);
                    }
                    break;
                case 14:
                    this.IncOne();
                    break;
                case 15: // Timeout: Neu senden oder Fehlerstatus
                    this.GotoRetryThenWithWaitTimer(11);
                    break;
                case 20: // Retry-Zählerwert setzen
                    this.SetRetryCount(3);
                    break;
                case 21: // "Prepare-Write" senden
                    this.LogIfEnabled("\"PrepareWrite\" wurde gesendet");
                    // The second byte of PrepareWrite chooses a full image (0) or programs only
                    // (1). It must match the 2816 start offset chosen in state 100.
                    if (!this.OnlyPrograms) this.WritePropertyAsync(PropId_PcKnx, new[] { (byte)1, (byte)0 });
                    else this.WritePropertyAsync(PropId_PcKnx, new[] { (byte)1, (byte)1 });
                    break;
                case 23: // Warten auf Send
                    this.GotoWithWaitTimer(30);
                    break;
                case 24:
                    this.IncOne();
                    break;
                case 25: //  -> Evtl. müssen zuviele Wiederholungen gemacht werden
                    this.GotoRetryThenWithWaitTimer(21);
                    break;
                case 30: // Antwort prüfen: Zeit abfragen und gucken, ob noch 0
                    // A single timer covers the whole poll loop of states 31 to 38. It is created
                    // only once, so the 5000 ms limit counts from the first status read and is not
                    // reset by each retry.
                    this.timer2 = new StateMachineTimer();
                    this.IncOne();
                    break;
                case 31: // Wartezeit abgelaufen -> Statusabfrage
                    this.LogIfEnabled("Lese Antwort auf \"PrepareWrite\"");
                    this.ReadPropertyAsync(PropId_KnxPc);
                    break;
                case 33:
                    if (this.CheckPropertyDataRx(1)) {
                        this.Set(38);
                    }
                        // Falls Property-Zugriff gestört, warten bis Datensatz mit gültigen Werten auftaucht
                    else {
                        this.Set(35);
                    }
                    break;
                case 34:
                    this.IncOne();
                    break;
                case 35: // Nach 5000 Millisec. aufgeben und Fehler setzen falls keine Chance
                    // After 5 s without reaching LAN mode the transfer ends with
                    // NotAbleToEnterIdle, not NotAbleToEnterLanMode. The NotAbleToEnterLanMode
                    // code is reserved for an explicit status of 3.
                    if (this.timer2.Elapsed(5000)) {
                        this.Set(65013);
                            // Bit 5 Wert 2: Kann nicht in den \"PrepareWriting\" bzw in den Lan-Modus schalten
                    }
                    else {
                        this.GotoWithWaitTimer(31);
                    }
                    break;
                case 38: // Falls Status schon im \"PrepareWrite\" angekommen einen nach dem anderen abarbeiten
                    // Status: Idle (1), hoffentlich zu Lan-Mode gewechselt (2), Vorgehen bisher erfolglos oder noch \"PrepareWrite\"
                    if (this.propData.returnData[0] == 1) {
                        this.LogIfEnabled("Jahresuhr ist noch im \"PrepareWrite\"");
                        this.Set(35);
                    }
                        // Falls Lan-Mode angekommen Datenübertragung starten 
                    else if (this.propData.returnData[0] == 2) {
                        this.LogIfEnabled("Jahresuhr ist im Lan-Mode");
                        this.GotoWithWaitTimer(90);
                    }
                    else if (this.propData.returnData[0] == 3) {
                        this.LogIfEnabled("Fehler beim Umschalten der Jahresuhr in den Lan-Mode");
                        this.Set(65011);
                    }
                        // Falls noch \"PrepareWrite\" in den Timeout
                    else {
                        // Any status other than 1, 2 or 3 counts as "not there yet" and is polled
                        // again until the 5 s limit.
                        this.Set(35);
                    }
                    break;
                case 90: // Retry-Zählerwert setzen
                    this.SetRetryCount(3);
                    break;
                case 91:
                    // "Transmitting Data" ausgeben
                    this.LogIfEnabled("\"Transmitting Data\" wurde gesendet");
                    // Command 2 switches the clock into receiving data blocks.
                    this.WritePropertyAsync(PropId_PcKnx, new[] { (byte)2 });
                    break;
                case 93:
                    this.Set(100);
                    break;
                case 94:
                    this.IncOne();
                    break;
                case 95: // Fehler: Neu versuchen oder Fehlerzustand setzen
                    this.GotoRetryThenWithWaitTimer(91);
                    break;
                case 100: // Set Counter To Zero
                    // blockArea alternates between 0 and 1 for each 500-byte frame, so frames take
                    // property indexes 1..50 and 51..100 in turn. byteCtr counts absolute
                    // positions in the data image.
                    this.blockArea = 0; 
                    if (!this.OnlyPrograms) {
                        this.byteCtrStart = 0;
                        this.byteCtr = 0;
                    }
                    else {
                        // Programs-only mode skips the first 2816 bytes of the image. Frames then
                        // lie at 2816, 3316, and so on, and the modulo checks in
                        // CheckForEmptySchaltzeit use the same offset.
                        this.byteCtrStart = 2816;
                        this.byteCtr = 2816;
                    }
                    this.transmitAdress = 0;
                    this.propIndex = 1; // Index bleibt auf 1..50
                    this.blockCtr = 0; // 0..49
                    this.bytesWritten = 0;

                    this.Set(150);
                    break;
                case 150: // Einen Block zusammenbauen und nach Send Sprung zu 180, falls innerhalb Special Datablock-Check
                    // Datenblock vorbereiten
                    for (int i = 0; i < 10; i++) {
                        // A frame holds 50 blocks of 10 bytes each. The data array must reach
                        // byteCtr + 9; the block buffer is overwritten here and later reused for
                        // Data Ready.
                        block[i] = this.obeliskData.data[this.byteCtr + i];
                    }

                    if (Optimize) {
                        // Wenn Datenblock aus lauter gleichen Daten besteht, dann Zählen, wievile des gleichen Blocks kommen
                        // Dann Command 2, Block 1 senden
                        bool BlockForSameData = this.CheckBlockForSameByte(block, out specialBlockValue);
                        if (BlockForSameData) {
                            int hint;
                            // The search starts with the block after the current one. The current
                            // block is still sent normally, and the shortcut covers only the
                            // identical blocks that follow. For example, at blockCtr 5 with 3 more
                            // equal blocks: indexStart 6, indexCount 4.
                            if (this.CheckForSameBlocks(blockCtr + 1, byteCtr + 10, specialBlockValue, out hint)) {
                                this.indexStart = blockCtr + 1;
                                // The +1 makes state 178 also step past the current block. In the
                                // example, byteCtr moves on by 40, which covers the current block
                                // and the 3 matching ones.
                                this.indexCount = hint + 1;

                                if (this.blockArea == 1) {
                                    // Property indexes for the second frame are offset by 50 so
                                    // they match propIndex 51..100.
                                    this.indexStart += 50;
                                }

                                this.Set(151);
                                break;
                            }
                        }
                        else // Wenn kein Specialblock: Dann überprüfen, ob mit freier Schaltzeit weitermachen
                        if (Optimize && this.CheckForEmptySchaltzeit(block, byteCtr, out startPointer, out schaltzeitCount)) {
                            indexStart = blockCtr + 1;

                            if (this.blockArea == 1) {
                                this.indexStart += 50;
                            }

                            // State 178 adds schaltzeitCount * 10 bytes, so each empty switching
                            // time corresponds to one 10-byte block.
                            this.indexCount = schaltzeitCount;

                            this.Set(161);
                            break;
                        }
                    }

                    // Data-Block in Obelisk ablegen- Command 3
                    // Slot im Data-bereich setzen
                    this.GotoWithWaitTimer(180);
                    break;
                case 151: // Retry-Zählerwert setzen
                    this.SetRetryCount(3);
                    break;
                case 152:
                    this.LogIfEnabled("Special Command- Blockübertragung. Indexstart: " + this.indexStart.ToString() 
                        + ", Indexcount: " + this.indexCount.ToString() + ", Wert: " + this.specialBlockValue.ToString() 
                        + ", Byte-Counter: " + this.bytesWritten.ToString());

                    // Special command 2/1 fills indexCount blocks starting at indexStart with a
                    // single value. Every field is cast to one byte, so indexStart must stay at or
                    // below 100.
                    this.WritePropertyAsync(PropId_PcKnx, new[] { (byte)2, (byte)1, (byte)this.indexStart, (byte)this.indexCount, this.specialBlockValue });
                    break;
                case 154:
                    this.GotoWithWaitTimer(170);
                    break;
                case 155:
                    this.IncOne();
                    break;
                case 156: // Fehler: Neu versuchen oder Fehlerzustand setzen
                    this.GotoRetryThenWithWaitTimer(152);
                    break;
                case 161: // Retry-Zählerwert setzen
                    this.SetRetryCount(3);
                    break;
                case 162:
                    this.LogIfEnabled("Special Command- Leere Schaltzeit. Indexstart: " + this.indexStart.ToString() + ", StartPointer: " + this.startPointer.ToString()
                        + ", Schaltzeitanzahl: " + this.schaltzeitCount.ToString()
                        + ", Byte-Counter: " + this.bytesWritten.ToString());

                    // Special command 2/2 marks schaltzeitCount empty switching times. The start
                    // pointer is sent high byte first, even though the image stores it low byte
                    // first.
                    this.WritePropertyAsync(PropId_PcKnx, new[] { (byte)2, (byte)2, (byte)this.indexStart, (byte)(this.startPointer >> 8), (byte)(this.startPointer), this.schaltzeitCount });
                    break;
                case 164:
                    this.GotoWithWaitTimer(170);
                    break;
                case 165:
                    this.IncOne();
                    break;
                case 166: // Fehler bei Statemachine 162: Neu versuchen oder Fehlerzustand setzen
                    this.GotoRetryThenWithWaitTimer(162);
                    break;
                case 170: // Sende-Komplett-Block Antwort ermitteln (Command 2 muss zwei Werte zurückgeben, sonst loop!)
                    // This timer covers the whole poll for the special-command result. The 25 s
                    // limit includes all repeated reads.
                    this.timer2 = new StateMachineTimer();
                    this.IncOne();
                    break;
                case 171: // Wartezeit abgelaufen -> Statusabfrage
                    this.ReadPropertyAsync(PropId_PcKnx);
                    break;
                case 173: // Antwort erwarten
                    // Property 162 must return two bytes here. Anything shorter keeps the loop
                    // polling until the 25 s limit.
                    if (this.CheckPropertyDataRx(2)) {
                        this.Set(178);
                        break;
                    }
                    // Falls Property-Zugriff gestört, warten bis Datensatz mit gültigen Werten auftaucht
                    this.Set(175);
                    break;
                case 174:
                    this.IncOne();
                    break;
                case 175: // Nach 25000 Millisec. aufgeben und Fehler setzen falls keine Chance
                    if (this.timer2.Elapsed(25000)) {
                        this.Set(65016);  // Bit 5 Wert 5: Fehler beim senden des Blockes 2
                    }
                    else {
                        this.GotoWithWaitTimer(171);
                    }
                    break;
                case 178: // Falls Status schon im \"Transmission OK\" angekommen weitermachen
                    // Status: Transmission OK
                    if (this.propData.returnData[0] == 2 && this.propData.returnData[1] == 0) {
                        // Alle Werte erhöhen, zurück zu Statemachine 150:
                        this.byteCtr += this.indexCount * 10;
                        this.bytesWritten += this.indexCount * 10;// 0..7200: Max count of bytes can be written (NominalBytesCount)
                        this.propIndex += this.indexCount;
                        this.blockCtr += this.indexCount; // 0..49
                        // Checked with >= because a special command can step past block 49. Any
                        // blocks beyond 50 are then never sent as single blocks.
                        if (this.blockCtr >= nominalBlocks) {
                            this.GotoWithWaitTimer(190);
                        }
                        else {
                            this.GotoWithWaitTimer(150);
                        }

                        break;
                    }
                    // Falls Property-Zugriff gestört, warten bis Datensatz mit gültigen Werten auftaucht
                    this.Set(175);
                    break;
                case 180: // Retry-Zählerwert setzen
                    this.SetRetryCount(3);
                    break;
                case 181:
                    // Block senden Datenlock
                    this.LogIfEnabled("Datenlock zur Uhr übertragen. Property-Index: " + this.propIndex.ToString()
                        + ", Blocknummer: " + this.blockCtr.ToString()
                        + ", Byte-Counter: " + this.byteCtr.ToString());
                    // Property 160 takes one 10-byte block at propIndex, which runs 1..50 in area
                    // 0 and 51..100 in area 1.
                    this.WritePropertyAsync(PropId_Data, this.propIndex, this.block);
                    break;
                case 183:
                    // Counted only after the write succeeds, so a retried block is not counted
                    // twice.
                    this.bytesWritten += 10;
                    this.Set(186);
                    break;
                case 184:
                    this.IncOne();
                    break;
                case 185: // Fehler: Neu versuchen oder Fehlerzustand setzen
                    this.GotoRetryThenWithWaitTimer(181);
                    break;
                case 186: // Alle Werte erhöhen, zurück zu Statemachine 150:
                    this.byteCtr += 10;
                    this.propIndex++;
                    this.blockCtr++; // 0..49
                    if (this.blockCtr >= nominalBlocks) {
                        this.GotoWithWaitTimer(190);
                    }
                    else {
                        this.GotoWithWaitTimer(150);
                    }
                    break;
                case 190: // Retry-Zählerwert setzen, um auf gewünschten Status in zu warten
                    this.SetRetryCount(3);
                    break;
                case 191: // Status lesen
                    this.LogIfEnabled("Lese Transmit-Status von der Uhr");
                    this.ReadPropertyAsync(PropId_KnxPc);
                    break;
                case 193: // Antwort erwarten
                    if (this.CheckPropertyDataRx(1)) {
                        this.Set(199);
                    }
                        // Falls Property-Zugriff gestört, warten bis Datensatz mit gültigen Werten auftaucht
                    else {
                        this.Set(195);
                    }
                    break;
                case 194:
                    this.IncOne();
                    break;
                case 195: // Fehler bei Property-Read: Neu versuchen oder Fehlerzustand setzen
                    this.GotoRetryThenWithWaitTimer(191);
                    break;
                case 199: // Falls Status schon im \"Transmitting Block finished\" weitermachen
                    // Status: 0x11: Fehlercode
                    if (this.propData.returnData[0] != 17) {
                        // Every status other than 0x11 continues, including values that were not
                        // expected.
                        this.Set(200);
                        break;
                    }
                    this.Set(65014);
                    break;
                case 200: // Special Command vorbereiten: Data Ready
                    // Bytes left in the image from the start of this frame, capped at one 500-byte
                    // frame. For example, with 1200 bytes the frames send 500, 500 and 200.
                    this.transmitCountBytes = this.nominalBytesCount - this.byteCtrStart;
                    
                    if (this.transmitCountBytes > 500) {
                        this.transmitCountBytes = 500;
                    }

                    // Command 3 (Data Ready) tells the clock which area, target address and byte
                    // count to take over. Bytes 6 to 9 still hold the last data block, and the
                    // whole 10-byte buffer is sent.
                    this.block[0] = 3;
                    this.block[1] = (byte)this.blockArea;
                    // transmitAdress starts at 0 even in programs-only mode. It therefore counts
                    // offsets from the start of the send, not from 2816.
                    this.block[2] = (byte)(this.transmitAdress >> 8);
                    this.block[3] = (byte)(this.transmitAdress & 255);
                    this.block[4] = (byte)(this.transmitCountBytes >> 8);
                    this.block[5] = (byte)(this.transmitCountBytes & 255);
                    this.Set(210);
                    break;
                case 210: // Retry-Zählerwert setzen, um Special Command zu senden
                    this.SetRetryCount(3);
                    break;
                case 211: // Special Command senden: Data Ready
                    this.LogIfEnabled("Senden von Data Ready zur Uhr. Start-Byte: " + this.byteCtrStart.ToString() + ", Anzahl Bytes: " + this.transmitCountBytes.ToString());
                    this.WritePropertyAsync(PropId_PcKnx, this.block);
                    break;
                case 213:
                    this.GotoWithWaitTimer(220);
                    break;
                case 214:
                    this.IncOne();
                    break;
                case 215: // Fehler: Neu versuchen oder Fehlerzustand setzen
                    this.GotoRetryThenWithWaitTimer(211);
                    break;
                case 220: // Retry-Zählerwert setzen, um auf nächsten Datenblock
                    this.SetRetryCount(3);
                    break;
                case 221: // Status lesen
                    this.LogIfEnabled("Lese Status der Uhr");
                    this.ReadPropertyAsync(PropId_KnxPc);
                    break;
                case 223: // Antwort erwarten
                    if (this.CheckPropertyDataRx(1)) {
                        this.Set(228);
                    }
                        // Falls Property-Zugriff gestört, warten bis Datensatz mit gültigen Werten auftaucht
                    else {
                        this.Set(225);
                    }
                    break;
                case 224:
                    this.IncOne();
                    break;
                case 225: // Fehler bei Property-Read: Neu versuchen oder Fehlerzustand setzen
                    this.GotoRetryThenWithWaitTimer(221);
                    break;
                case 228: // Falls Status schon im \"Transmitting Block finished\" weitermachen
                    // Status: 0x10: Daten werden gerade übertragen: Alles OK
                    if (this.propData.returnData[0] == 16) {
                        this.LogIfEnabled("Daten werden gerade übertragen. Nächsten Block zum Knx senden");
                        // 0x10 (still transferring) and 0x12 (block done) lead to the same next
                        // step. The frame is not waited on here and the next one is prepared at
                        // once.
                        this.Set(230);
                        break;
                    }
                    // Status: 0x12: Transmitting beendet: Alles OK
                    if (this.propData.returnData[0] == 18) {
                        this.LogIfEnabled("Übertragung beendet");
                        this.Set(230);
                        break;
                    }
                    // Status: 0x11: Fehlercode
                    if (this.propData.returnData[0] == 17) {
                        this.LogIfEnabled("Fehler beim Übertragen der Daten vom Knx-Prozessor zur Jahresuhr");
                        this.Set(65015); // Fehler beim Übertragen der Daten
                        break;
                    }
                    // Falls alle bisherigen Abfragen ins Leere gehen
                    this.LogIfEnabled("Fehlerhafte Antwort. Wiederholen");
                    // A status that is not recognised uses up a retry in state 225 and reads
                    // again.
                    this.Set(225);
                    break;
                case 230: // Kommunikation für aktuellen Block beendet, Variablen setzen und wenn nötig weiter mit 240
                    // Datenblock fertig übertragen, also Counter hochzählen und ggf.
                    // zum nächsten Datenblock (kann ein 1. Block sein)
                    if (this.blockArea == 0) {
                        // The other area is filled next, presumably while the clock is still
                        // taking over the previous one.
                        this.blockArea = 1;
                        this.propIndex = 51;
                    }
                    else {
                        this.blockArea = 0;
                        this.propIndex = 1;
                    }
                    // Adress-Counter erhöhen
                    this.byteCtrStart += 500;
                    this.transmitAdress += 500;
                    // Resets to the start of the new frame. This discards any overshoot from
                    // special commands that ran past block 49.
                    this.byteCtr = this.byteCtrStart;
                    this.blockCtr = 0;
                    // Falls alle Bytes fertig zurück in den Set-Mode gehen
                    if (this.byteCtr >= this.nominalBytesCount) {
                        this.Set(300); // Transmit-End
                        break;
                    }
                        // Falls nicht, dann zurück in die Data-Ready-Schleife mit Timer warten
                    else {
                        this.GotoWithWaitTimer(240);
                    }
                    break;
                case 240: // Retry-Zählerwert setzen, um auf gewünschten Status in zu warten
                    this.SetRetryCount(3);
                    break;
                case 241:
                    // "Transmitting Data" ausgeben
                    this.LogIfEnabled("\"Transmitting Data\" wurde gesendet");
                    // "Transmitting Data" is sent again before each further frame, and the block
                    // loop then starts again at state 150.
                    this.WritePropertyAsync(PropId_PcKnx, new[] { (byte)2 });
                    break;
                case 243:
                    this.Set(150);
                    break;
                case 244:
                    this.IncOne();
                    break;
                case 245: // Fehler: Neu versuchen oder Fehlerzustand setzen
                    this.GotoRetryThenWithWaitTimer(241);
                    break;
                case 300: // Retry-Zählerwert setzen
                    this.SetRetryCount(3);
                    break;
                case 301: // Send Data Transmit finished to Obelisk
                    this.LogIfEnabled("\"Transmission finished\" an die Uhr senden");
                    // Command 5 ends the transfer, and the clock then stores the data.
                    this.WritePropertyAsync(PropId_PcKnx, new[] { (byte)5 });
                    break;
                case 303:
                    this.Set(310);
                    break;
                case 304:
                    this.IncOne();
                    break;
                case 305:
                    this.GotoRetryThenWithWaitTimer(301);
                    break;
                case 310: 
                    // The 15 s limit for the clock to finish storing counts from here. A 0x10
                    // reply waits in state 315 and polls again, so the timer is not restarted.
                    this.timer2 = new StateMachineTimer();
                    this.IncOne();
                    break;
                case 311: // Wartezeit abgelaufen -> Statusabfrage
                    this.LogIfEnabled("Lese Status der Uhr");
                    this.ReadPropertyAsync(PropId_KnxPc);
                    break;
                case 313: // Antwort erwarten
                    if (this.CheckPropertyDataRx(1)) {
                        this.Set(318);
                    }
                        // Falls Property-Zugriff gestört, warten bis Datensatz mit gültigen Werten auftaucht
                    else {
                        this.Set(315);
                    }
                    break;
                case 314:
                    this.IncOne();
                    break;
                case 315: // Nach 15000 Millisec. aufgeben und Fehler setzen falls keine Chance
                    if (this.timer2.Elapsed(15000)) {
                        this.Set(65018);  // TIMEOUT
                                          // Fehler beim Wechsel in den
                                          // normalen Uhrenbetrieb, Timeout
                    }
                    else {
                        this.GotoWithWaitTimer(311);
                    }
                    break;
                case 318: // Falls Status schon im \"Transmitting Block finished\" weitermachen
                          // Status: 0x10: Daten werden gerade übertragen: Alles OK
                    if (this.propData.returnData[0] == 16) {
                        this.LogIfEnabled("Daten werden gerade übertragen. Warten bis beendet.");
                        this.Set(315);
                        break;
                    }
                    // Status: 0x14: Letzter Block übertragen
                    if (this.propData.returnData[0] == 20) {
                        this.LogIfEnabled("Letzter Block wurde übertragen. Warten auf Idle");
                        // After the last block an "All Stop" returns the clock to idle. Only then
                        // does StateSaved1 = 65000 report success.
                        this.Set(10000, 65000); // "All Stop" und danach 65000 Erfolg!
                        break;
                    }
                    // Status: 0x11: Fehlercode
                    if (this.propData.returnData[0] == 17) {
                        this.LogIfEnabled("Fehler beim Übernehmen der Daten ins Eeprom der Jahresuhr");
                        this.Set(65017); // Fehler beim Übertragen der Daten
                        break;
                    }
                    // Falls alle bisherigen Abfragen ins Leere gehen
                    this.LogIfEnabled("Fehlerhafte Antwort. Wiederholen");
                    this.Set(315);
                    break;
                case 10000: // “All Stop”-Kommando
                    this.SetRetryCount(3);
                    break;
                case 10001:
                    this.LogIfEnabled("\"AllStop\" gesendet");
                    // Command 4 ("All Stop") is used both before the transfer and after it ends
                    // successfully.
                    this.WritePropertyAsync(PropId_PcKnx, new[] { (byte)4 });
                    break;
                case 10003:
                    this.GotoWithWaitTimer(10010);
                    break;
                case 10005: // Fehler bei allstop: Neu versuchen oder Fehlerzustand setzen
                    this.LogIfEnabled("Fehler beim Senden von \"All Stop\" -> Wiederholen");
                    this.GotoRetryThenWithWaitTimer(10001);
                    break;
                case 10010:
                    this.timer2 = new StateMachineTimer();
                    this.IncOne();
                    break;
                case 10011: // Wartezeit abgelaufen -> Statusabfrage
                    this.LogIfEnabled("Status der Uhr lesen");
                    this.ReadPropertyAsync(PropId_KnxPc);
                    break;
                case 10013: // Antwort erwarten
                    if (this.CheckPropertyDataRx(1)) {
                        if (this.propData.returnData[0] == 0) {
                            // Returns to the state saved by Set(10000, x). That is 20 before the
                            // transfer and 65000 after it.
                            this.GotoWithWaitTimer(this.StateSaved1);
                        }
                        else {
                            this.Set(10015);
                        }
                    }
                    else {
                        this.LogIfEnabled("Fehlerhafte Property-Daten erhalten");
                        this.Set(10015);
                    }
                    break;
                case 10014: 
                    this.IncOne();
                    break;
                case 10015: // Nach 5000 Millisec. aufgeben und Fehler setzen falls keine Chance
                    if (this.timer2.Elapsed(5000)) {
                        this.Set(65012);
                    }
                    else {
                        this.GotoWithWaitTimer(10011);
                    }
                    break;
                case 64000: // Retry-Zähler prüfen
                    // IncRetries returns true when the count set by SetRetryCount(3) is used up.
                    if (this.IncRetries()) {
                        this.LogIfEnabled("Retry-Zähler abgelaufen. State-Machine wird beendet");
                        this.Set(65010);
                    }
                    else {
                        this.Set(64010);
                    }
                    break;
                case 64010: // Wartetimer starten
                    this.timer1 = new StateMachineTimer(this);
                    break;
                case 64011: // Warten, dann zum gespeicherten State zurück
                    // The wait ends early if the asynchronous timer has already run for
                    // PropertyInterval. Otherwise timer1 decides. Both checks may call Set in the
                    // same step.
                    if (this.timerAsyncFinished != null && this.timerAsyncFinished.Elapsed(this.obeliskData.PropertyInterval)) {
                        this.Set(this.waitReturnState);
                    }
                    if (this.timer1.Elapsed(this.obeliskData.PropertyInterval)) {
                        this.Set(this.waitReturnState);
                    }
                    break;
                case 65000:  //OK: Property schließen
                    this.LogIfEnabled("State-Machine erfolgreich beendet");
                    this.errorCode = ErrorCodesWrite.None;
                    // Measured from the successful opening of the property connection in Start.
                    TimeSpan timespan = DateTime.Now - dtStart;
                    this.LogIfEnabled("Benötigte Zeit: " + timespan.ToString());
                    this.Set(65100);
                    break;
                case 65010:  // Fehlerstatus setzen
                    this.errorCode = ErrorCodesWrite.NoPropertyAccess;
                    this.Set(65100);
                    break;
                case 65011: // Fehlerstatus setzen
                    this.errorCode = ErrorCodesWrite.NotAbleToEnterLanMode;
                    this.Set(65100);
                    break;
                case 65012:  // Fehlerstatus setzen
                    this.errorCode = ErrorCodesWrite.NotAbleToEnterIdle;
                    this.Set(65100);
                    break;
                case 65013:  // Fehlerstatus setzen
                    // Uses the same code as 65012: a PrepareWrite timeout is reported as failing
                    // to reach idle.
                    this.errorCode = ErrorCodesWrite.NotAbleToEnterIdle;
                    this.Set(65100);
                    break;
                case 65014:  // Fehlerstatus setzen
                    this.errorCode = ErrorCodesWrite.TransmittingErrorAtDatablock;
                    this.Set(65100);
                    break;
                case 65015:  // Fehlerstatus setzen
                    this.errorCode = ErrorCodesWrite.TransmittingErrorAtDatablock;
                    this.Set(65100);
                    break;
                case 65016:  // Fehlerstatus setzen
                    this.errorCode = ErrorCodesWrite.ErrorWritingSpecialCommand;
                    this.Set(65100);
                    break;
                case 65017:
                    this.errorCode = ErrorCodesWrite.ErrorSendEndIdentifier;
                    this.Set(65100);
                    break;
                case 65018:
                    this.errorCode = ErrorCodesWrite.ErrorTimeoutSendEndIdentifier;
                    this.Set(65100);
                    break;
                case 65100:  // Property schließen
                    // Every end state, both success and failure, closes the property connection
                    // before the machine returns to state 0.
                    AppMain.falconApi.ClosePropertyAccess();
                    this.Set(65110);
                    break;
                case 65110:
                    this.Zero();
                    break;
                case 10004:
                    this.IncOne();
                    break;
                default: 
                    break;
            }
        }

        /// <summary>
        /// Überprüft, ob der Datenblock der sich an ByteCtr + 10 befindet mit dem
        /// Value überschrieben werden kann
        /// </summary>
        /// <param name="ActualBlockCtr"> BlockCtr an dem es im Block weitergehen soll: min. 0, max. 49 </param>
        /// <param name="ActualByteCtr"> ByteCtr, der auf den Datenblock zeigt, min. 0, max. inominalBytesCount </param>
        /// <param name="CheckValue"> Value, mit dem die Datenblöcke verglichen werden soll </param>
        /// <param name="Count"> Anzahl der bisher gleichen Blöcke </param>
        /// <returns> Falls keine gleichen gefunden sind False, ansonsten True </returns>
        protected bool CheckForSameBlocks(int ActualBlockCtr, int ActualByteCtr, byte CheckValue, out int Count) {
            Count = 0;

            // When the block after the current one is already the last block in the frame (49), no
            // special command is used.
            if (ActualBlockCtr >= 49) {
                return false;
            }

            // The loop does not cross the end of the 50-block frame, since one command can only
            // address blocks in a single area.
            for (int i = ActualBlockCtr; i < nominalBlocks; i++) {
                byte[] block = this.CreateNextBlock(ActualByteCtr);
                if (this.CheckBlockForSameByte(block, CheckValue)) {
                    Count++;
                    ActualByteCtr += 10;
                }
                else {
                    break;
                }
            }

            if (Count > 0) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Erzeugt den nächsten Datenblock
        /// </summary>
        /// <param name="ByteCtr">Adressenposition im Datenblock, min 0, max inominalBytesCount-10 </param>
        /// <returns> den nächsten Datenblock </returns>
        protected byte[] CreateNextBlock(int ByteCtr) {
            // Returns a new array, so the shared block buffer is left unchanged while looking
            // ahead.
            byte[] block = new byte[10];
            for (int i = 0; i < 10; i++) {
                block[i] = this.obeliskData.data[ByteCtr + i];
            }
            return block;
        }

        /// <summary>
        /// Prüft, ob alle Werte mit dem gleichen Wert überschrieben werden muss
        /// </summary>
        /// <param name="block">Daten-Block mit 10 Bytes</param>
        /// <param name="value">Wert, mit dem verglichen werden soll</param>
        /// <returns>Ob alle Werte im Datenblock mit value identisch sind True, sonst False</returns>
        protected bool CheckBlockForSameByte(byte[] block, out byte value) {
            // value is 0 when the result is false, so callers must check the return value before
            // using it.
            value = 0;

            if(block == null || block.Length == 0) {
                return false;
            }

            byte v = block[0];
            for(int i = 1; i < block.Length; i++) {
                if(v != block[i]) {
                    return false;
                }
            }
            value = v;
            return true;
        }

        /// <summary>
        /// Prüft, ob alle Werte mit dem gleichen Wert überschrieben werden muss
        /// </summary>
        /// <param name="block">Daten-Block mit 10 Bytes</param>
        /// <param name="value">Wert, mit dem verglichen werden soll</param>
        /// <returns>Ob alle Werte im Datenblock mit value identisch sind True, sonst False</returns>
        protected bool CheckBlockForSameByte(byte[] block, byte value) {

            if(block == null || block.Length == 0) {
                return false;
            }

            for(int i = 0; i < block.Length; i++) {
                if(value != block[i]) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Prüft, ob der aktuelle Datenblock freie Schaltzeiten enthält, ansonsten -1 bei keiner Schaltzeit
        /// weiter prüfen und dann StartPointer und Anzahl der freien Schaltzeiten nehmen.
        /// </summary>
        /// <param name="dataBlock">Datenblock</param>
        /// <param name="ActualByteCtr">dazugehörige Counter im Obelisk</param>
        /// <param name="StartPointer">StartPointer der leeren Schaltzeiten</param>
        /// <param name="SchaltzeitCount">Anzahl der leeren Schaltzeiten</param>
        /// <returns>StartPointer und Anzahl der leeren Schaltzeiten</returns>
        protected bool CheckForEmptySchaltzeit(byte[] dataBlock, int ActualByteCtr, out ushort StartPointer, out byte SchaltzeitCount) {
            StartPointer = UInt16.MaxValue;
            SchaltzeitCount = 0;

            // Prüfungen am Datenblock selbst
            if (dataBlock == null || dataBlock.Length != 10) {
                return false;
            }
            // Empty switching times are only looked for from byte 3000 of the image on.
            if (ActualByteCtr < 3000) {
                return false;
            }

            // Prüfungen am Kalender selbst
            int StartPointerCheck = -1;
            if (this.ThisSchaltzeitEmpty(ActualByteCtr)) {
                StartPointerCheck = this.NextSchaltzeitEmpty(ActualByteCtr);
            }
            // The UInt16.MaxValue check keeps the start pointer in ushort range when it is passed
            // on.
            if (StartPointerCheck < 0 || StartPointerCheck == UInt16.MaxValue) {
                // kein freier Eintrag gefunden
                return false;
            }

            // es wurde ein freier Eintrag gefunden - prüfe folgende
            bool noOtherError = false;
            int StartPointerSaved = StartPointerCheck;
            int count = 1;

            if (!OnlyPrograms) {
                while (!noOtherError) {
                    // starte im nächsten Eintrag
                    ActualByteCtr += 10;
                    // The run stops at a 500-byte frame boundary or at byte 11020, so it stays
                    // inside the current frame's property area.
                    if (ActualByteCtr % 500 == 0 || ActualByteCtr >= 11020) {
                        noOtherError = true; //nächsten Block -> aufhören
                    }
                    else {
                        StartPointerCheck = this.ThisSchaltzeitEmpty(ActualByteCtr) ? this.NextSchaltzeitEmpty(ActualByteCtr) : -1;
                        if (StartPointerCheck < 0 || StartPointerCheck == UInt16.MaxValue) {
                            noOtherError = true; //kein freier Eintrag -> aufhören
                        }
                        else if (StartPointerCheck == StartPointerSaved + count) {
                            count++;     //fortlaufender Eintrag -> Zähler erhöhen
                        }
                        else {
                            noOtherError = true; //nicht-fortlaufender Eintrag -> aufhören
                        }
                    }
                }
            }
            else {
                
                while (!noOtherError) {
                    // starte im nächsten Eintrag
                    ActualByteCtr += 10;
                    // Frame boundaries are shifted by 2816 in programs-only mode, and the upper
                    // limit here is 11016.
                    if ((ActualByteCtr - 2816) % 500 == 0 || ActualByteCtr >= 11016) {
                        noOtherError = true; //nächsten Block -> aufhören
                    }
                    else {
                        StartPointerCheck = this.ThisSchaltzeitEmpty(ActualByteCtr) ? this.NextSchaltzeitEmpty(ActualByteCtr) : -1;
                        if (StartPointerCheck < 0 || StartPointerCheck == UInt16.MaxValue) {
                            noOtherError = true; //kein freier Eintrag -> aufhören
                        }
                        else if (StartPointerCheck == StartPointerSaved + count) {
                            count++;     //fortlaufender Eintrag -> Zähler erhöhen
                        }
                        else {
                            noOtherError = true; //nicht-fortlaufender Eintrag -> aufhören
                        }
                    }
                }
                
            }

            // Ergebnis der Prüfung liefern
            if (count > 1) {
                StartPointer = (ushort)StartPointerSaved;
                SchaltzeitCount = (byte)count;
                return true;
            }
            else {
                return false;
            }
        }

        /// <summary>
        /// Prüft, ob der auf die Adresse ByteCtr zeigende Kalendereintrag Empty ist
        /// </summary>
        /// <param name="ByteCtr">Byte-Position</param>
        /// <returns>Falls alles Empty: True</returns>
        protected bool ThisSchaltzeitEmpty(int ByteCtr) {
            if (!OnlyPrograms) {
                // Full image: an entry counts as empty when its first 7 bytes are zero. Bytes 7 to
                // 9 hold the pointer and the end marker.
                for (int i = 0; i < 7; i++) {
                    if (obeliskData.data[ByteCtr + i] != 0) {
                        return false;
                    }
                }
                return true;
            }
            else {
                // Programs-only layout: byte 0 and bytes 4 to 9 must be zero. Bytes 1 to 3 hold
                // the pointer and the end marker.
                if (obeliskData.data[ByteCtr] != 0) {
                    return false;
                }
                for (int i = 4; i < 10; i++) {
                    if (obeliskData.data[ByteCtr + i] != 0) {
                        return false;
                    }
                }
                return true;
            }
            
        }

        /// <summary>
        /// Prüft den folgenden Kalendereintrag ab ByteCtr und liefert Startpointer,
        /// bei falschem Ende-Byte: -1
        /// </summary>
        /// <param name="ByteCtr">Byteposition im Datenblock</param>
        /// <returns>Startpointer oder -1</returns>
        protected int NextSchaltzeitEmpty(int ByteCtr) {
            int StartPointer;
            if (!OnlyPrograms) {
                // Little-endian pointer. For example, bytes 0x34, 0x12 give 0x1234. The entry only
                // counts if the end byte is 0x3F.
                StartPointer = obeliskData.data[ByteCtr + 7] + 256 * obeliskData.data[ByteCtr + 8];
            
                if (obeliskData.data[ByteCtr + 9] != 0x3f) {
                    return -1;
                }
                else {
                    return StartPointer;
                }
            }
            else {

                StartPointer = obeliskData.data[ByteCtr + 1] + 256 * obeliskData.data[ByteCtr + 2];

                if (obeliskData.data[ByteCtr + 3] != 0x3f) {
                    return -1;
                }
                else {
                    return StartPointer;
                }
            }
        }

        /// <summary>
        /// Test State-Machine: Simulate write
        /// </summary>
        private void StateMachine_Test() {
            // Simulation only: it counts up to 11000 in steps of 10 and then stops, without
            // touching the bus or the counters that are reported.
            switch (this.State) {
                case 100:
                    test = 0;
                    this.State++;
                    break;
                case 101:
                    test += 10;
                    if (test < 11000) break;
                    this.State++;
                    break;
                case 102:
                    this.State = 65000;
                    break;
                case 65000:
                    Stop();
                    break;
                case 0:
                    break;
                default:
                    Stop();
                    break;
            }
        }

        protected override void LogIfEnabled(string text) {
            // Every log line is prefixed with the current state number, so the log can be matched
            // to the switch cases.
            base.LogIfEnabled("State-Machine Write - State " + this.State.ToString() + ": " + text);
        }

    }
}
