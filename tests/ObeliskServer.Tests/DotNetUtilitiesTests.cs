/*
 * Calls the DotNetUtilities helpers directly under xUnit: INI and XML reading, hex, byte and KNX
 * conversions, string and array helpers, the state machine and its timer, the FireEvent helpers,
 * and the WinForms text, layout and message helpers. xUnit builds a new instance per test, so each
 * test gets its own temporary folder from the field initializer, and Dispose deletes that folder
 * recursively afterwards. WriteFile drops fixture text there and returns the full path. No other
 * state is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using DotNetUtilities.EventArgsClasses;
using DotNetUtilities.Helpers;
using DotNetUtilities2_0.StateMachines;
using Xunit;

namespace ObeliskServer.Tests
{
    /// <summary>
    /// Its field initialisers, 4711 and "Standard", are the values the round-trip test expects from
    /// Deserialize when the file does not exist.
    /// </summary>
    public class IniSample : IniData<IniSample>
    {
        public int Port = 4711;
        public string Name = "Standard";
    }

    /// <summary>
    /// The helper library's purposes, called directly.
    /// </summary>
    public class DotNetUtilitiesTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" form (32 hex digits, no dashes) keeps the folder name unique, so tests
        /// running side by side do not share files.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dnu-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string WriteFile(string name, string text)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void IniFile_ReadsSectionsAndNumbers_AndRefusesBrokenFiles()
        {
            // The fixture has a leading comment line, a trailing "; Port" comment, hex numbers, a
            // value containing '=', and a second section "[server]" that differs from the first
            // only in case.
            IniFile ini = new IniFile(WriteFile("a.ini",
                "; Kommentar\n[Server]\nPort = 4711 ; Port\nMaske = 0x1F\nGross = 0x0000000000FF\n[server]\nText = a=b\n"));

            int port = 0, mask = 0, missing = 0;
            ulong big = 0;
            string text = null;
            // Section and entry names are matched regardless of case.
            Assert.True(ini.SearchByNameAndSection("SERVER", "port", ref port));
            Assert.Equal(4711, port);
            Assert.True(ini.SearchByNameAndSection("Server", "Maske", ref mask));
            Assert.Equal(0x1F, mask);
            // The 12-digit hex text 0x0000000000FF reads into a ulong as 0xFF.
            Assert.True(ini.SearchByNameAndSection("Server", "Gross", ref big));
            Assert.Equal(0xFFUL, big);
            // Only the first '=' splits the line, so the value keeps "a=b".
            Assert.True(ini.SearchByNameAndSection("Server", "Text", ref text));
            Assert.Equal("a=b", text);
            // The lower-case "[server]" has been merged into "[Server]", so one section remains.
            Assert.Single(ini.sections);
            Assert.False(ini.SearchByNameAndSection("Server", "Fehlt", ref missing));
            // A failed lookup still writes -1 into the ref argument.
            Assert.Equal(-1, missing);
            // "a=b" is not a number, so asking for it as int fails even though the entry exists.
            Assert.False(ini.SearchByNameAndSection("Server", "Text", ref missing));

            // An entry before any section header makes the constructor throw.
            Assert.Throws<Exception>(() => new IniFile(WriteFile("b.ini", "Port = 1\n[Server]\n")));
            // Two names in one section that differ only in case also make it throw.
            Assert.Throws<Exception>(() => new IniFile(WriteFile("c.ini", "[Server]\nPort = 1\nport = 2\n")));
            Assert.Throws<FileNotFoundException>(() => new IniFile(Path.Combine(folder, "fehlt.ini")));
        }

        [Fact]
        public void IniData_RoundTrip_AndDefaultForAMissingFile()
        {
            string path = Path.Combine(folder, "sample.xml");
            IniSample sample = new IniSample { Port = 1234, Name = "Obelisk" };

            sample.Serialize(path);
            IniSample read = IniSample.Deserialize(path);
            // A missing file gives a new instance with its initialiser values instead of an
            // exception.
            IniSample fallback = IniSample.Deserialize(Path.Combine(folder, "fehlt.xml"));

            Assert.Equal(1234, read.Port);
            Assert.Equal("Obelisk", read.Name);
            Assert.Equal(4711, fallback.Port);
            Assert.Equal("Standard", fallback.Name);
        }

        [Fact]
        public void XmlReader_ReadsElementsAndAttributes_AndXmlHelperChecksTheCount()
        {
            // Leer is an empty element to be skipped, and Punkte holds "1;2;;3;" with an empty
            // part and a trailing separator.
            string path = WriteFile("a.xml",
                "<?xml version=\"1.0\"?><Settings version=\"2\"><Leer /><Port>4711</Port><Logging>true</Logging><Punkte>1;2;;3;</Punkte></Settings>");
            jjXmlReader reader = jjXmlReader.Create(path);
            try
            {
                reader.ReadToStartElement("Settings");
                Assert.Equal(2, reader.ReadAttributeAsInt("version"));
                // Steps past the empty Leer element to Port.
                reader.ReadToNextNotEmptyElement();
                Assert.True(reader.IsStartElement("Port"));
                Assert.Equal(4711, reader.ReadElementAsInt32("Port"));
                Assert.True(reader.ReadElementAsBool("Logging"));
                string points = reader.ReadElementAsString("Punkte");

                // The empty parts are dropped, leaving exactly the three numbers asked for.
                Assert.Equal(new[] { 1, 2, 3 }, XmlHelper.StringIntListToIntArray(points, 3));
                Assert.Equal(new uint[] { 1, 2, 3 }, XmlHelper.StringIntListToUIntArray(points, 3));
                // Asking for 4 values when only 3 are present throws.
                Assert.Throws<Exception>(() => XmlHelper.StringIntListToUShortArray(points, 4));
                Assert.Throws<Exception>(() => reader.ReadElementAsString("Fehlt"));
            }
            finally
            {
                reader.Close();
            }
            // A reader created without a file throws when asked to move.
            Assert.Throws<Exception>(() => new jjXmlReader().GoToNextElement());
        }

        [Fact]
        public void HexHelper_ParsesAndFormatsHexText()
        {
            // Both the prefix and the hex digits are accepted in either case.
            Assert.Equal(0x1A2B, HexHelper.SerialStringToUInt16("0X1a2b"));
            // Three digits are refused, and so is the non-hex digit G.
            Assert.Throws<Exception>(() => HexHelper.SerialStringToUInt16("1A2"));
            Assert.Throws<Exception>(() => HexHelper.SerialStringToUInt16("1G23"));
            Assert.Equal(0x0000FFFFu, HexHelper.SerialStringToUInt32("0x0000ffff"));
            Assert.Equal(0x123456789ABCUL, HexHelper.StringToUInt64("0x123456789abc"));
            // Worked example: "1x1a" is read as the digits 1, 1 and A, giving 0x11A.
            Assert.Equal(0x11Au, HexHelper.StringToUInt32("1x1a"));
            Assert.Equal(0xFFFF, HexHelper.StringToUInt16("0xffff"));
            // 0x10000 needs 17 bits, so it does not fit the 16-bit result and throws.
            Assert.Throws<Exception>(() => HexHelper.StringToUInt16("0x10000"));
            Assert.Equal(255, HexHelper.StringTo8BitHex("FF"));
            // These two return -1 for a wrong length or a bad digit instead of throwing.
            Assert.Equal(-1, HexHelper.StringTo8BitHex("F"));
            Assert.Equal(-1, HexHelper.StringTo16BitHex("12zz"));
            // The width 4 pads 0xA to four digits.
            Assert.Equal("0x000A", HexHelper.UInt32ToHexString(0xA, 4));
            Assert.Equal(0x34, HexHelper.LowByteOf16Bit(0x1234));
            Assert.Equal(0x12, HexHelper.HighByteOf16Bit(0x1234));
        }

        [Fact]
        public void ConversionHelper_TextAndNumberConversions()
        {
            byte hi, lo;
            Assert.Equal("0A FF", ConversionHelper.BytesToHexString(new byte[] { 0x0A, 0xFF }));
            // With true each byte gets a "0x" prefix.
            Assert.Equal("0x0A 0xFF", ConversionHelper.BytesToHexString(new byte[] { 0x0A, 0xFF }, true));
            Assert.Equal("", ConversionHelper.BytesToHexString((byte[])null));
            // Start 1 with count 5 runs past the end of the three-byte list and stops there,
            // giving bytes 2 and 3.
            Assert.Equal("02 03", ConversionHelper.BytesToString(new List<byte> { 1, 2, 3 }, 1, 5));
            Assert.Equal("1,200", ConversionHelper.BytesToDecimalString(new byte[] { 1, 200 }));
            // Computed as hi * 256 + lo, so 0x12 * 256 + 0x34 = 0x1234.
            Assert.Equal(0x1234, ConversionHelper.HiLoToInt(0x12, 0x34));
            ConversionHelper.UInt16ToHiLo(0xABCD, out hi, out lo);
            Assert.Equal(new byte[] { 0xAB, 0xCD }, new[] { hi, lo });
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44 }, ConversionHelper.UInt32ToByteArray(0x11223344));
            // By default the most significant byte comes first; true reverses the order.
            Assert.Equal(new byte[] { 0x44, 0x33, 0x22, 0x11 }, ConversionHelper.UInt32ToByteArray(0x11223344, true));
            Assert.Equal(0x0102UL, ConversionHelper.ByteListToUInt64(new List<byte> { 1, 2 }));
            // 0x3F800000 is the IEEE 754 single-precision bit pattern of 1.0.
            Assert.Equal(0x3F800000u, ConversionHelper.FloatToUInt32(1.0f));
            Assert.Equal(-2.5f, ConversionHelper.UInt32ToFloat(ConversionHelper.FloatToUInt32(-2.5f)));
            // The leading "v" is skipped and the unreadable part "x" becomes -1.
            Assert.Equal(new List<int> { 1, 2, -1 }, ConversionHelper.AssemblyVersionStringToInt("v1.2.x"));
        }

        [Fact]
        public void EibHelper_AddressesAndEis5FloatsOfBothSigns()
        {
            Assert.Equal(0x1809, EibHelper.AdressStringToUShort("1.8.9"));
            Assert.Equal("1.8.9", EibHelper.UShortToAdressString(0x1809));
            // Area 16 does not fit in 4 bits and "1.2" has only two parts, so both give 0.
            Assert.Equal(0, EibHelper.AdressStringToUShort("16.0.1"));
            Assert.Equal(0, EibHelper.AdressStringToUShort("1.2"));
            Assert.Equal(0x1203, EibHelper.PhysAdrByteArrayToUshort(new byte[] { 1, 2, 3 }));
            Assert.Equal(0, EibHelper.PhysAdrByteArrayToUshort(new byte[] { 1, 2 }));
            Assert.Equal(new ushort[] { 1, 8, 9 }, EibHelper.UshortToPhysAdrArray(0x1809));
            // Two-level form: 0x1000 >> 11 = 2 is the main group, and the sub group is 0.
            Assert.Equal("2/0", EibHelper.UShortToGrpAdressString(0x1000, false));
            // Three-level form for 0x0A09: main 0x0A09 >> 11 = 1, middle (0x0A09 >> 8) & 7 = 2,
            // sub 9.
            Assert.Equal("1/2/9", EibHelper.UShortToGrpAdressString(0x0A09, true));
            Assert.Equal(0x0A09, EibHelper.GrpAdressStringToUShort("1/2/9"));
            Assert.Equal(0x1000, EibHelper.GrpAdressStringToUShort("2/0"));
            // A middle group of 8 does not fit in 3 bits, so the result is 0.
            Assert.Equal(0, EibHelper.GrpAdressStringToUShort("1/8/9"));
            Assert.Equal(new ushort[] { 1, 2, 9 }, EibHelper.UshortToGrpAdrArray(0x0A09, true));

            byte high, low;
            EibHelper.FloatToEis5(21.5f, out high, out low);
            // 21.5 is 2150 steps of 0.01, which is above the 11-bit limit of 2047, so the exponent
            // is 1 and the mantissa 1075 = 0x433. The high byte is 1 << 3 | 0x4 = 0x0C and the low
            // byte is 0x33.
            Assert.Equal(new byte[] { 0x0C, 0x33 }, new[] { high, low });
            Assert.Equal(21.5f, EibHelper.Eis5ToFloat(high, low), 3);
            EibHelper.FloatToEis5(-1.0f, out high, out low);
            // -1.0 is -100 steps, and the 11-bit two's complement of -100 is 0x79C. With the sign
            // bit the high byte is 0x80 | 0x07 = 0x87 and the low byte is 0x9C.
            Assert.Equal(new byte[] { 0x87, 0x9C }, new[] { high, low });
            Assert.Equal(-1.0f, EibHelper.Eis5ToFloat(high, low), 3);
            EibHelper.DecimalToEis5(-1.0M, out high, out low);
            Assert.Equal(new byte[] { 0x87, 0x9C }, new[] { high, low });
            // below one step of 0.01 a negative value is 0, not -20.48
            EibHelper.FloatToEis5(-0.004f, out high, out low);
            Assert.Equal(new byte[] { 0x00, 0x00 }, new[] { high, low });
            EibHelper.DecimalToEis5(-0.004M, out high, out low);
            Assert.Equal(new byte[] { 0x00, 0x00 }, new[] { high, low });
        }

        [Fact]
        public void StringHelper_IniLinesAndParts()
        {
            // Surrounding spaces are trimmed before the brackets are checked, and reversed
            // brackets give null.
            Assert.Equal("Server", StringHelper.IsSection(" [Server] "));
            Assert.Null(StringHelper.IsSection("]Server["));
            // The split is at the first '=' only.
            Assert.Equal(new[] { "a", "b=c" }, StringHelper.IsEntry("a=b=c"));
            Assert.Null(StringHelper.IsEntry("abc"));
            Assert.Equal(new[] { "a", "b.c" }, StringHelper.GetSubstrings("a.b.c", '.'));
            // The text before the semicolon is kept with its trailing space.
            Assert.Equal("Port ", StringHelper.ClearAllAfterSemicolon("Port ; Kommentar"));
            // Empty input gives null rather than an empty array.
            Assert.Null(StringHelper.GetStringParts("", '.'));
            Assert.Equal(new[] { "a", "", "b" }, StringHelper.GetStringParts("a..b", '.'));
            Assert.Equal(new[] { "a", "b" }, StringHelper.GetStringParts("a..b", '.', StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal("ab", StringHelper.EliminateAllSpaces(" a b "));
            // The tab is removed while the space stays.
            Assert.Equal("a b", StringHelper.EliminateAllControlSequences("a\t b"));
            // Both sides are trimmed and compared regardless of case.
            Assert.True(StringHelper.Compare(" Obelisk ", "obelisk"));
        }

        [Fact]
        public void ArrayHelper_ComparesAndClones()
        {
            Assert.True(ArrayHelper.Compare(new byte[] { 1, 2 }, new byte[] { 1, 2 }));
            Assert.False(ArrayHelper.Compare(new byte[] { 1, 2 }, new byte[] { 1, 3 }));
            Assert.False(ArrayHelper.Compare(new byte[] { 1 }, new byte[] { 1, 2 }));
            // Two null arrays compare as not equal.
            Assert.False(ArrayHelper.Compare(null, null));

            List<string> list = new List<string> { "a", "b" };
            List<string> clone = ArrayHelper.Clone(list);
            // The clone is a new list with the same elements, and a null list clones to null.
            Assert.NotSame(list, clone);
            Assert.Equal(list, clone);
            Assert.Null(ArrayHelper.Clone<string>(null));
        }

        [Fact]
        public void StateMachine_StepsAndTimer()
        {
            StateMachine machine = new StateMachine();
            Assert.False(machine.IsActive);
            machine.IncOne();
            machine.IncTwo();
            machine.Inc();
            machine.Inc(4);
            // Starting from 0, the steps 1 + 2 + 1 + 4 give 8.
            Assert.Equal(8, machine.State);
            Assert.True(machine.IsActive);
            // Set writes both the state and the first saved state.
            machine.Set(10, 20);
            Assert.Equal(10, machine.State);
            Assert.Equal(20, machine.StateSaved1);
            machine.Zero();
            Assert.False(machine.IsActive);

            StateMachineTimer timer = new StateMachineTimer(machine);
            // Creating the timer moves the machine to state 1.
            Assert.Equal(1, machine.State);
            // 600000 ms cannot have passed yet, but after a 20 ms sleep a limit of 0 counts as
            // elapsed.
            Assert.False(timer.Elapsed(600000));
            Thread.Sleep(20);
            Assert.True(timer.Elapsed(0));
        }

        [Fact]
        public void FireEvent_ReachesTheHandler_AndIsSilentWithoutOne()
        {
            List<object> seen = new List<object>();
            object sender = new object();
            // Each FireEvent passes the sender and the value to the handler, which records them in
            // call order.
            MyEventArgsEmpty.FireEvent((s, e) => seen.Add(s), sender);
            MyEventArgsInt.FireEvent((s, e) => seen.Add(e.value), sender, 7);
            MyEventArgsString.FireEvent((s, e) => seen.Add(e.value), sender, "x");
            MyEventArgsObject.FireEvent((s, e) => seen.Add(e.value), sender, 2.5);
            byte[] bytes = { 1 };
            MyEventArgsByteArray.FireEvent((s, e) => seen.Add(e.value), sender, bytes);

            Assert.Equal(new object[] { sender, 7, "x", 2.5, bytes }, seen);

            // A null handler is skipped without an exception.
            MyEventArgsEmpty.FireEvent(null, sender);
            MyEventArgsInt.FireEvent(null, sender, 1);
            MyEventArgsString.FireEvent(null, sender, "");
            MyEventArgsObject.FireEvent(null, sender, null);
            MyEventArgsByteArray.FireEvent(null, sender, null);
        }

        [Fact]
        public void RtbHelper_AppendsColouredStyledLines()
        {
            using (RichTextBox rtb = new RichTextBox())
            {
                // The first line is red and bold; the second uses the defaults, which the checks
                // below show as black and not bold.
                RtbHelper.AppendTextLineToControl(rtb, true, "Eins", Color.Red, FontStyle.Bold);
                RtbHelper.AppendTextLineToControl(rtb, false, "Zwei");

                Assert.Equal("Eins" + Environment.NewLine + "Zwei" + Environment.NewLine, rtb.Text);
                // Selecting each line's characters exposes their colour and font through the
                // Selection properties.
                rtb.Select(0, 4);
                Assert.Equal(Color.Red.ToArgb(), rtb.SelectionColor.ToArgb());
                Assert.True(rtb.SelectionFont.Bold);
                rtb.Select(rtb.Text.IndexOf("Zwei"), 4);
                Assert.Equal(Color.Black.ToArgb(), rtb.SelectionColor.ToArgb());
                Assert.False(rtb.SelectionFont.Bold);
            }
        }

        [Fact]
        public void ControlHelper_MeasuresAndCentresControls()
        {
            using (Panel parent = new Panel { Width = 200, Height = 100 })
            {
                // An empty collection gives -1.
                Assert.Equal(-1, ControlHelper.GetMaxWidth(parent.Controls));
                Button a = new Button { Left = 10, Top = 5, Width = 40, Height = 20 };
                Button b = new Button { Left = 100, Top = 50, Width = 30, Height = 30 };
                parent.Controls.Add(a);
                parent.Controls.Add(b);

                Assert.Equal(40, ControlHelper.GetMaxWidth(parent.Controls));
                Assert.Equal(30, ControlHelper.GetMaxHeigth(parent.Controls));
                // Right-most edge 100 + 30 = 130 and lowest bottom edge 50 + 30 = 80, both from b.
                Assert.Equal(130, ControlHelper.GetRightMostPosition(parent.Controls));
                Assert.Equal(80, ControlHelper.GetHighestBottomPosition(parent.Controls));

                // (200 - 40) / 2 = 80 centres a in the 200-wide parent.
                ControlHelper.MiddleControlHorizontal(parent, a);
                Assert.Equal(80, a.Left);
                // Between 10 and 110: 10 + (100 - 40) / 2 = 40.
                ControlHelper.MiddleControlHorizontal(a, 10, 110);
                Assert.Equal(40, a.Left);
                // (100 - 30) / 2 = 35 centres b in the 100-high parent.
                ControlHelper.MiddleControlVertical(parent, b);
                Assert.Equal(35, b.Top);
                // A control wider than its parent keeps its old Left of 100 instead of getting
                // (200 - 300) / 2 = -50.
                b.Width = 300;
                ControlHelper.MiddleControlHorizontal(parent, b);
                Assert.Equal(100, b.Left);
            }
        }

        [Fact]
        public void ThreadHelper_SleepWithEvents_HandlesPendingEvents()
        {
            using (Form form = new Form())
            {
                // Reading Handle creates the window handle, which BeginInvoke needs in order to
                // post the delegate to this thread's message queue.
                IntPtr handle = form.Handle;
                bool handled = false;
                form.BeginInvoke(new MethodInvoker(() => handled = true));

                // The delegate can only run while this thread handles window messages, so the
                // assertion shows that SleepWithEvents processed the pending message during its
                // wait.
                ThreadHelper.SleepWithEvents(100);

                Assert.True(handled);
            }
        }
    }
}
