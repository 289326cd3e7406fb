/*
 * Drives four SCPI instruments over TCP and an I2C register chip through the FTDI MPSSE library
 * for wireless-charging tests. InitTester must connect the instruments before any Get_Set_ call;
 * each instrument's host:port comes from the model INI file. Oscilloscope commands are built from
 * a template table and a choice table keyed by enum value. Register access needs Init_Map_Excel to
 * load names and addresses and Init_I2C to open the channel before CFS_CWQ2000_RW_Register does a
 * read-modify-write. The flags and the log box are static, so they are shared by every instance
 * and the host.
 */
using FTDI;
using JLcLib.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace GeneralLib
{
    public class WirelessCharge
    {
        /// <summary>
        /// Set true by the host before a job starts and false on Stop; being static, it is a single
        /// flag for all instances.
        /// </summary>
        public static bool User_start_runing = false;
        public static bool Save_Excel = true;
        public static bool Save_Log = true;
        public static bool Enable_Power_Protection = true;

        /// <summary>
        ///  主程序的日志框，由主程序指定
        /// </summary>
        public static RichTextBox richTextBox_General;

        /// <summary>
        /// These nested enums are the keys of Osc_Command and Osc_Choice, and they also select the
        /// branch taken in Get_Set_Oscilloscope.
        /// </summary>
        public class OscGetSet
        {
            public enum Set { Mode, TimebaseMode, ChannelScaleMV, CoupleMode, TimebaseScale, TimebaseOffset, TimebaseSampleRate, TriggerMode, TriggerEdgeLevel, TriggerEdgeHoldTime, TriggerStatus, TriggerRunStatus, DelayedClocks, ChannelScaleV, ChannelOffset }
            public enum Get { ChannelMeasurement_Min, ChannelMeasurement_Max, ChannelMeasurement_Mean }
        }

        public class Power_GetSet
        {
            public enum Set { Volt, Current }
            public enum Get { Volt, Current }
        }

        public enum Eload_GetSet { Set, Get_Charged_Current }
        public enum WaveGenGetSet { Set }
        public enum LogTextBox_GetSet { RichTextBoxWrite }

        // 示波器命令：{0}通道，{1}设定值(或选项)，{2}设定值/1000，{3}设定值*1000
        private static readonly Dictionary<Enum, string> Osc_Command = new Dictionary<Enum, string>
        {
            { OscGetSet.Set.Mode, ":CHAN{0}:DISP {1}" },
            { OscGetSet.Set.TimebaseMode, ":TIM:MODE {1}" },
            { OscGetSet.Set.ChannelScaleMV, ":CHAN{0}:SCAL {2}" },
            { OscGetSet.Set.CoupleMode, ":CHAN{0}:COUP {1}" },
            { OscGetSet.Set.TimebaseScale, ":TIM:MAIN:SCAL {1}" },
            { OscGetSet.Set.TimebaseOffset, ":TIM:MAIN:OFFS {1}" },
            { OscGetSet.Set.TimebaseSampleRate, ":ACQ:SRAT {3}" },
            { OscGetSet.Set.TriggerMode, ":TRIG:MODE {1}" },
            { OscGetSet.Set.TriggerEdgeLevel, ":TRIG:EDGE:LEV {1}" },
            { OscGetSet.Set.TriggerEdgeHoldTime, ":TRIG:HOLD {1}" },
            { OscGetSet.Set.TriggerStatus, ":TRIG:STAT?" },
            { OscGetSet.Set.TriggerRunStatus, "{1}" },
            { OscGetSet.Set.DelayedClocks, ":TIM:DEL:OFFS {1}" },
            { OscGetSet.Set.ChannelScaleV, ":CHAN{0}:SCAL {1}" },
            { OscGetSet.Set.ChannelOffset, ":CHAN{0}:OFFS {1}" },
            { OscGetSet.Get.ChannelMeasurement_Min, ":MEAS:VMIN? CHAN{0}" },
            { OscGetSet.Get.ChannelMeasurement_Max, ":MEAS:VMAX? CHAN{0}" },
            { OscGetSet.Get.ChannelMeasurement_Mean, ":MEAS:VAVG? CHAN{0}" },
        };

        // 选项类设定：Value为选项的序号
        private static readonly Dictionary<Enum, string[]> Osc_Choice = new Dictionary<Enum, string[]>
        {
            { OscGetSet.Set.Mode, new[] { "ON", "OFF" } },
            { OscGetSet.Set.TimebaseMode, new[] { "MAIN", "XY", "ROLL" } },
            { OscGetSet.Set.CoupleMode, new[] { "DC", "AC", "GND" } },
            { OscGetSet.Set.TriggerMode, new[] { "EDGE", "PULS", "SLOP" } },
            { OscGetSet.Set.TriggerRunStatus, new[] { ":RUN", ":STOP", ":SING" } },
        };

        /// <summary>
        /// Each Name is also the key under [Instrument] in the model INI file that Connect reads as
        /// host:port.
        /// </summary>
        private Scpi_Instrument Oscilloscope = new Scpi_Instrument { Name = "Oscilloscope" };
        private Scpi_Instrument Power_Supply = new Scpi_Instrument { Name = "PowerSupply" };
        private Scpi_Instrument Eload = new Scpi_Instrument { Name = "Eload" };
        private Scpi_Instrument Waveform_Generator = new Scpi_Instrument { Name = "WaveformGenerator" };

        /// <summary>
        /// Filled by Init_Map_Excel; keys are full register names, including their [msb:lsb]
        /// suffix.
        /// </summary>
        private Dictionary<string, int> Register_Map = new Dictionary<string, int>();
        /// <summary>
        /// Both are set by Init_I2C and used by every I2C_Transfer.
        /// </summary>
        private IntPtr I2C_Handle;
        private uint I2C_Address;

        /// <summary>
        ///  连接示波器、电源、电子负载和信号发生器
        /// </summary>
        public bool InitTester()
        {
            // Instruments connect in this order, and the first failure returns false, leaving the
            // later ones unconnected.
            foreach (Scpi_Instrument Instrument in new[] { Oscilloscope, Power_Supply, Eload, Waveform_Generator })
            {
                try
                {
                    Console.WriteLine("[{0}] {1}", Instrument.Name, Instrument.Connect());
                }
                catch (Exception err)
                {
                    Console.WriteLine("[ERROR]: {0} {1}", Instrument.Name, err.Message);
                    return false;
                }
            }
            return true;
        }

        public double Get_Set_Oscilloscope(Enum Mode, int Channel, double Value, bool Display, string Command = "", bool Wait_OPC = true)
        {
            if (Command == "")
            {
                // For choice modes Value is an index, so CoupleMode with Value 1 and Channel 2
                // gives ":CHAN2:COUP AC"; an index outside the array throws.
                object Setting = Osc_Choice.ContainsKey(Mode) ? (object)Osc_Choice[Mode][(int)Value] : Value;
                // ChannelScaleMV with Value 500 fills {2} and gives ":CHAN1:SCAL 0.5", and
                // TimebaseSampleRate with Value 2 fills {3} and gives ":ACQ:SRAT 2000";
                // InvariantCulture keeps '.' as the decimal mark.
                Command = string.Format(CultureInfo.InvariantCulture, Osc_Command[Mode], Channel, Setting, Value / 1000, Value * 1000);
            }

            string Answer = Oscilloscope.Send(Command, Display, Wait_OPC);
            // A caller-supplied Command still goes through this check, since the parsing depends
            // on Mode and not on the text.
            if (Mode.Equals(OscGetSet.Set.TriggerStatus)) return Answer == "TD" ? 1 : 0; //TD: 已触发
            // Commands without '?' get an empty answer and return 0; a query reply that is not a
            // number throws FormatException.
            return Answer == "" ? 0 : double.Parse(Answer, CultureInfo.InvariantCulture);
        }

        /// <summary>
        ///  Set：设定通道电压/限流并打开输出；Get：读取输出电压/电流
        /// </summary>
        public double Get_Set_PowerSupply(int Channel, Enum Mode, double Value, bool Display, bool Wait_OPC)
        {
            // Only an enum named Volt maps to VOLT; Current and any other name map to CURR.
            string Item = Mode.ToString() == "Volt" ? "VOLT" : "CURR";
            // The Set and Get enums share member names, so the enum type alone decides the branch.
            if (Mode is Power_GetSet.Set)
            {
                // With Value 5 and Channel 1 this sends "VOLT 5,(@1)" with no OPC wait, and only
                // the OUTP ON command after it waits.
                Power_Supply.Send(string.Format(CultureInfo.InvariantCulture, "{0} {1},(@{2})", Item, Value, Channel), Display, false);
                Power_Supply.Send(string.Format("OUTP ON,(@{0})", Channel), Display, Wait_OPC);
                return Value;
            }
            return double.Parse(Power_Supply.Send(string.Format("MEAS:{0}? (@{1})", Item, Channel), Display, Wait_OPC), CultureInfo.InvariantCulture);
        }

        /// <summary>
        ///  Set：设定恒流(A)并打开输入；Get_Charged_Current：读取负载输入电压(Rx_VOUT)
        /// </summary>
        public double Get_Set_Eload_Current(double Current, bool Display, Eload_GetSet Mode)
        {
            if (Mode == Eload_GetSet.Set)
            {
                Eload.Send(string.Format(CultureInfo.InvariantCulture, "CURR {0}", Current), Display, false);
                Eload.Send("INP ON", Display, true);
                return Current;
            }
            // This branch returns the load's input voltage, and Current is ignored.
            return double.Parse(Eload.Send("MEAS:VOLT?", Display, false), CultureInfo.InvariantCulture);
        }

        public void Get_Set_WaveformGenerator(WaveGenGetSet Mode, string Command, bool Display)
        {
            // Mode is not read; the raw Command is sent and is always followed by an OPC wait.
            Waveform_Generator.Send(Command, Display, true);
        }

        /// <summary>
        ///  读取示波器屏幕图片并复制到剪贴板
        /// </summary>
        public void Get_Image_Data_From_Oscilloscope(ref string returnValue, bool Color_inversion)
        {
            byte[] Data = Oscilloscope.Query_Block(":DISP:DATA? ON," + (Color_inversion ? "ON" : "OFF") + ",PNG");
            Image Screen = Image.FromStream(new MemoryStream(Data));

            // The clipboard needs an STA thread, so from an MTA caller a temporary STA thread sets
            // it and Join blocks until it finishes.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) Clipboard.SetImage(Screen);
            else
            {
                Thread Copy = new Thread(() => Clipboard.SetImage(Screen));
                Copy.SetApartmentState(ApartmentState.STA);
                Copy.Start();
                Copy.Join();
            }
            returnValue = string.Format("Oscilloscope screenshot {0}x{1} PNG copied to Clipboard", Screen.Width, Screen.Height);
        }

        public void Control_richTextBox_General(LogTextBox_GetSet Mode, string Text)
        {
            // Any thread may call this; off the UI thread it re-enters itself through a blocking
            // Invoke. The host must set richTextBox_General beforehand.
            if (richTextBox_General.InvokeRequired)
                richTextBox_General.Invoke(new Action(() => Control_richTextBox_General(Mode, Text)));
            else
                richTextBox_General.AppendText(Text + Environment.NewLine);
        }

        /// <summary>
        ///  读取寄存器表：A列为寄存器名，B列为十六进制地址，第一行为表头
        /// </summary>
        public bool Init_Map_Excel(string ExcelPath, string SheetName)
        {
            // Any exception, such as a missing file or sheet or an address cell that is not hex,
            // logs the error and returns false.
            try
            {
                ExcelManager excel = new ExcelManager();
                excel.File.Open(ExcelPath);
                excel.Sheet.Select(SheetName);
                excel.Sheet.Activate();
                // The range is fixed at rows 2 to 1024, so the header row is skipped and at most
                // 1023 registers are read.
                excel.Cell.SelectCells("A2", "B1024");
                string[,] Map = excel.Cell.Read();

                // The map is cleared first, so a failure partway through leaves it partly
                // refilled.
                Register_Map.Clear();
                for (int i = 0; i < Map.GetLength(0); i++)
                    if (Map[i, 0] != "") Register_Map[Map[i, 0]] = Convert.ToInt32(Map[i, 1], 16);
                return true;
            }
            catch (Exception err)
            {
                Console.WriteLine("[ERROR]:" + err.Message);
                return false;
            }
        }

        /// <summary>
        ///  打开FT232H的第一个I2C通道：Address为7位器件地址，Clock_MHz为时钟频率
        /// </summary>
        public bool Init_I2C(int Address, double Clock_MHz)
        {
            uint Channels;
            LibMPSSE.I2C_GetNumChannels(out Channels);
            // Returns false when no channel is reported or channel 0 fails to open.
            if (Channels == 0 || LibMPSSE.I2C_OpenChannel(0, out I2C_Handle) != LibMPSSE.FT_OK) return false;

            // A Clock_MHz of 0.4 gives a ClockRate of 400000.
            LibMPSSE.ChannelConfig Config = new LibMPSSE.ChannelConfig { ClockRate = (uint)(Clock_MHz * 1000000) };
            I2C_Address = (uint)Address;
            return LibMPSSE.I2C_InitChannel(I2C_Handle, ref Config) == LibMPSSE.FT_OK;
        }

        /// <summary>
        ///  按寄存器名读写CWQ2000的位域[msb:lsb]，返回写后读回的值
        /// </summary>
        public int CFS_CWQ2000_RW_Register(string Name, bool Display, bool Write, int Value)
        {
            int Address;
            // An unknown name throws instead of returning a value.
            if (!Register_Map.TryGetValue(Name, out Address)) throw new Exception(Name + " is not in Map_Excel");

            // For "EN[5:3]", Lsb is 3, the width is 3 and Mask is 0x38; a name with no [msb:lsb]
            // leaves the groups empty, and int.Parse throws.
            Match Bits = Regex.Match(Name, @"\[(\d+):(\d+)\]");
            int Lsb = int.Parse(Bits.Groups[2].Value);
            int Mask = ((1 << (int.Parse(Bits.Groups[1].Value) - Lsb + 1)) - 1) << Lsb;

            // The write keeps the other bits: register 0xC5 with Value 2 becomes (0xC5 & ~0x38) |
            // 0x10 = 0xD5. Value bits wider than the field are dropped, and only the low byte of
            // Address is sent.
            if (Write) I2C_Transfer(new byte[] { (byte)Address, (byte)((I2C_Read(Address) & ~Mask) | ((Value << Lsb) & Mask)) }, false);
            // The field is always read back, so after a write the result is what the chip holds:
            // (0xD5 & 0x38) >> 3 = 2.
            int Result = (I2C_Read(Address) & Mask) >> Lsb;

            if (Display) Console.WriteLine("[I2C] REG{0:X2}h {1} {2} = {3}", Address, Write ? "Write" : "Read", Name, Result);
            return Result;
        }

        /// <summary>
        /// A register read is two transactions: a one-byte write of the register address, then a
        /// one-byte read.
        /// </summary>
        private byte I2C_Read(int Address)
        {
            byte[] Data = new byte[1];
            I2C_Transfer(new byte[] { (byte)Address }, false);
            I2C_Transfer(Data, true);
            return Data[0];
        }

        private void I2C_Transfer(byte[] Data, bool Read)
        {
            uint Transferred;
            // Every transfer carries both START and STOP, so the two steps of a read are separate
            // bus transactions.
            uint Options = LibMPSSE.I2C_TRANSFER_OPTIONS_START_BIT | LibMPSSE.I2C_TRANSFER_OPTIONS_STOP_BIT;
            uint Status = Read ? LibMPSSE.I2C_DeviceRead(I2C_Handle, I2C_Address, (uint)Data.Length, Data, out Transferred, Options)
                               : LibMPSSE.I2C_DeviceWrite(I2C_Handle, I2C_Address, (uint)Data.Length, Data, out Transferred, Options);
            // Any status other than FT_OK throws, which aborts the register access in progress.
            if (Status != LibMPSSE.FT_OK) throw new Exception("I2C transfer fail, FT_STATUS " + Status);
        }

        /// <summary>
        ///  SCPI仪器：TCP连接，每行一条命令，查询命令返回一行
        /// </summary>
        private class Scpi_Instrument
        {
            public string Name;
            /// <summary>
            /// The open connection; Connect replaces it, and every Send and Query_Block goes
            /// through it.
            /// </summary>
            private NetworkStream Stream;

            public string Connect()
            {
                // The INI value is split at ':' into host and port; a missing key gives one
                // element, so indexing Address[1] throws, and InitTester catches that.
                string[] Address = IniFile.ReadINI("Instrument", Name, "", IniFile.ModelConfigIniFilePath).Split(':');
                // Closes any earlier connection, so calling InitTester again reconnects cleanly.
                Stream?.Close();
                Stream = new TcpClient(Address[0], int.Parse(Address[1])).GetStream();
                return Send("*IDN?", false, false);
            }

            public string Send(string Command, bool Display, bool Wait_OPC)
            {
                Write(Command);
                // A reply line is read only when the command text contains '?', so set commands
                // never wait for data.
                string Answer = Command.Contains("?") ? Read_Line() : "";
                if (Display) Console.WriteLine("[{0}] {1} {2}", Name, Command, Answer);
                // *OPC? is sent only after the command's own reply has been read, so the two
                // replies cannot mix; it blocks until the instrument answers.
                if (Wait_OPC) Send("*OPC?", false, false);
                return Answer;
            }

            /// <summary>
            ///  块数据：#、长度位数、长度、数据
            /// </summary>
            public byte[] Query_Block(string Command)
            {
                Write(Command);
                // Discards the leading '#'.
                Read_Bytes(1);
                // In a header such as "#41234", the digit 4 gives the length field's width, the
                // length is 1234, and 1234 data bytes are read next.
                int Digits = Read_Bytes(1)[0] - '0';
                byte[] Data = Read_Bytes(int.Parse(Encoding.ASCII.GetString(Read_Bytes(Digits))));
                // Consumes the newline after the data so the next Read_Line starts at a fresh
                // reply.
                Read_Line();
                return Data;
            }

            private void Write(string Command)
            {
                byte[] Line = Encoding.ASCII.GetBytes(Command + "\n");
                Stream.Write(Line, 0, Line.Length);
            }

            private string Read_Line()
            {
                StringBuilder Line = new StringBuilder();
                // Bytes are read one at a time until '\n', and Trim removes any '\r' and padding.
                for (byte Char = Read_Bytes(1)[0]; Char != '\n'; Char = Read_Bytes(1)[0]) Line.Append((char)Char);
                return Line.ToString().Trim();
            }

            private byte[] Read_Bytes(int Count)
            {
                byte[] Data = new byte[Count];
                // Stream.Read may return fewer bytes than asked for, so the loop continues until
                // Count bytes arrive; a return of 0 means the peer closed the connection.
                for (int Done = 0, Size; Done < Count; Done += Size)
                    if ((Size = Stream.Read(Data, Done, Count - Done)) == 0) throw new IOException(Name + " closed the connection");
                return Data;
            }
        }
    }
}
