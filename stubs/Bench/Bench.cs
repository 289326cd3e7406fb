// Stand-in for the bench's devices: the oscilloscope (5555), the power supply (5025), the electronic
// load (5026), the waveform generator (5027), each taking SCPI on a TCP port of this machine's loopback,
// and the CWQ2000 Rx chip behind the FT232 (5028, the I2C transfers of the libMPSSE stand-in).
// It keeps what it is told and answers from that; what a device would measure is given on the
// command line as name=value (see Given), and register presets as REG_<address>_<register>=<value> (hex).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Bench
{
    public static class Bench
    {
        /// <summary>
        ///  What the devices measure: the scope's channel voltages, MATH1's max and min, its trigger state
        ///  (TD: triggered), the load's input voltage and the supply's output current
        /// </summary>
        public static Dictionary<string, string> Given = new Dictionary<string, string>
        {
            { "CHAN1", "7" }, { "CHAN2", "5" }, { "CHAN3", "0.35" }, { "CHAN4", "5" },
            { "MATH1_MAX", "5.2" }, { "MATH1_MIN", "4.8" }, { "TRIG", "TD" },
            { "ELOAD_VOLT", "5" }, { "PSU_CURR", "0.5" },
        };

        /// <summary>
        ///  Each device's settings as it was told them
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> Settings = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        ///  Per 7-bit I2C address a 256-byte register file
        /// </summary>
        public static byte[,] Registers = new byte[128, 256];
        private static byte[] Register_Pointer = new byte[128];

        static void Main(string[] args)
        {
            Start(args);
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(string[] args)
        {
            foreach (string[] Pair in args.Select(Arg => Arg.Split('=')))
            {
                string[] Register = Pair[0].Split('_');
                if (Register[0] == "REG") Registers[Convert.ToInt32(Register[1], 16), Convert.ToInt32(Register[2], 16)] = Convert.ToByte(Pair[1], 16);
                else Given[Pair[0]] = Pair[1];
            }
            Listen("Oscilloscope", 5555);
            Listen("PowerSupply", 5025);
            Listen("Eload", 5026);
            Listen("WaveformGenerator", 5027);
            Listen("I2C", 5028);
        }

        private static void Listen(string Device, int Port)
        {
            Settings[Device] = new Dictionary<string, string>();
            TcpListener Listener = new TcpListener(IPAddress.Loopback, Port);
            Listener.Start();
            Console.WriteLine("[{0}] listening on port {1}", Device, Port);
            Start_Thread(() =>
            {
                while (true)
                {
                    TcpClient Client = Listener.AcceptTcpClient();
                    Start_Thread(() => Serve(Device, Client));
                }
            });
        }

        private static void Start_Thread(ThreadStart Work)
        {
            new Thread(Work) { IsBackground = true }.Start();
        }

        private static void Serve(string Device, TcpClient Client)
        {
            using (Client)
            {
                NetworkStream Stream = Client.GetStream();
                StreamReader Reader = new StreamReader(Stream, Encoding.ASCII);
                for (string Line = Reader.ReadLine(); Line != null; Line = Reader.ReadLine())
                {
                    Console.WriteLine("[{0}] {1}", Device, Line);
                    byte[] Answer;
                    lock (Settings) Answer = Device == "I2C" ? I2C(Line.Split(' ')) : Scpi(Device, Line.Trim());
                    if (Answer != null) Stream.Write(Answer, 0, Answer.Length);
                }
            }
        }

        /// <summary>
        ///  "W aa rr vv ..." writes from register rr on, "R aa n" reads n bytes from the last register written
        /// </summary>
        private static byte[] I2C(string[] Transfer)
        {
            int Address = Convert.ToInt32(Transfer[1], 16);
            string Answer = "OK";
            if (Transfer[0] == "W")
            {
                Register_Pointer[Address] = Convert.ToByte(Transfer[2], 16);
                foreach (string Value in Transfer.Skip(3)) Registers[Address, Register_Pointer[Address]++] = Convert.ToByte(Value, 16);
            }
            else
                Answer = string.Join(" ", Enumerable.Range(0, int.Parse(Transfer[2])).Select(i => Registers[Address, Register_Pointer[Address]++].ToString("X2")));
            return Encoding.ASCII.GetBytes(Answer + "\n");
        }

        private static byte[] Scpi(string Device, string Command)
        {
            Dictionary<string, string> Setting = Settings[Device];
            string[] Part = Command.Split(new[] { '?', ' ' }, 2);
            string Header = Part[0], Argument = Part.Length > 1 ? Part[1].Trim() : "";
            string Channel = Regex.Match(Argument, @"\(@\d+\)").Value;

            if (!Command.Contains("?"))
            {
                if (Argument == "") Setting["RUN"] = Header; // :RUN / :STOP / :SING
                else Setting[Header + Channel] = Argument.Replace("," + Channel, "");
                return null;
            }

            string Answer;
            switch (Header)
            {
                case "*IDN": Answer = "Bench stand-in," + Device + ",0,1.0"; break;
                case "*OPC": Answer = "1"; break;
                case ":TRIG:STAT": Answer = Given["TRIG"]; break;
                // Always a blank 800x480 picture, black or white by the second argument, where a
                // real scope sends the screen it shows.
                case ":DISP:DATA": return Screen(Argument.Split(',')[1] == "ON");
                case ":MEAS:VMAX":
                case ":MEAS:VMIN":
                case ":MEAS:VAVG": Answer = Argument == "MATH1" ? Given["MATH1_" + Header.Substring(7)] : Measure(Setting, Argument); break;
                // A supply here answers its set voltage while the output is ON and "0" otherwise,
                // where a real one measures its output.
                case "MEAS:VOLT": Answer = Device == "Eload" ? Given["ELOAD_VOLT"] : Output_On(Setting, Channel) ? Setting["VOLT" + Channel] : "0"; break;
                case "MEAS:CURR": Answer = Output_On(Setting, Channel) ? Given["PSU_CURR"] : "0"; break;
                default: Setting.TryGetValue(Header + Channel, out Answer); break;
            }
            return Encoding.ASCII.GetBytes(Answer + "\n");
        }

        private static bool Output_On(Dictionary<string, string> Setting, string Channel)
        {
            string Output;
            return Setting.TryGetValue("OUTP" + Channel, out Output) && Output == "ON";
        }

        /// <summary>
        ///  A channel's voltage while it lies on the screen (offset ± 4 divisions), else invalid (9.9E37)
        /// </summary>
        private static string Measure(Dictionary<string, string> Setting, string Channel)
        {
            string Scale, Offset;
            if (!Setting.TryGetValue(":" + Channel + ":SCAL", out Scale)) Scale = "1";
            if (!Setting.TryGetValue(":" + Channel + ":OFFS", out Offset)) Offset = "0";
            double Volt = double.Parse(Given[Channel], CultureInfo.InvariantCulture);
            bool On_Screen = Math.Abs(Volt - double.Parse(Offset, CultureInfo.InvariantCulture)) <= 4 * double.Parse(Scale, CultureInfo.InvariantCulture);
            return On_Screen ? Given[Channel] : "9.9E37";
        }

        /// <summary>
        ///  A blank screen as PNG in block form: #, digit count, length, bytes
        /// </summary>
        private static byte[] Screen(bool Invert)
        {
            using (Bitmap Picture = new Bitmap(800, 480))
            using (Graphics Paint = Graphics.FromImage(Picture))
            using (MemoryStream Png = new MemoryStream())
            {
                Paint.Clear(Invert ? Color.White : Color.Black);
                Picture.Save(Png, ImageFormat.Png);
                string Length = Png.Length.ToString();
                return Encoding.ASCII.GetBytes("#" + Length.Length + Length).Concat(Png.ToArray()).Concat(new[] { (byte)'\n' }).ToArray();
            }
        }
    }
}
