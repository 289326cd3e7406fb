using GeneralLib;
using JLcLib.Excel;
using Other_DLL;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    ///  Each job through GeneralTest, as the host runs it after Init, against the bench stand-in in this process
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Captured at class load, before Use_Ini can repoint the path, so each constructor can
        /// restore it.
        /// </summary>
        private static readonly string Shipped_Ini = IniFile.ModelConfigIniFilePath;
        /// <summary>
        /// One log box for every test; assertions search its Text.
        /// </summary>
        private static readonly RichTextBox Log = new RichTextBox();
        private readonly GeneralTest Test = new GeneralTest();

        static JobTests()
        {
            // Runs once per process, because a second Start would try to bind the same loopback
            // ports again and fail.
            Bench.Bench.Start(new string[0]);
            WirelessCharge.richTextBox_General = Log;
        }

        public JobTests()
        {
            IniFile.ModelConfigIniFilePath = Shipped_Ini;
            WirelessCharge.User_start_runing = false;
            Log.Clear();
            Array.Clear(Bench.Bench.Registers, 0, Bench.Bench.Registers.Length);
            foreach (Dictionary<string, string> Settings in Bench.Bench.Settings.Values) Settings.Clear();
            // Read_Csv expects exactly one match per pattern, so files from earlier tests must be
            // deleted first.
            foreach (string Csv in Directory.GetFiles("Results", "*.csv")) File.Delete(Csv);
            Assert.True(Test.Init());
        }

        /// <summary>
        /// Copies the shipped ini to Test.ini in the same folder, replacing every line that starts
        /// with "Key=". For example, Map_Excel=… becomes Map_Excel=/Config/Missing.xlsx. The copy
        /// stays in use until the next constructor.
        /// </summary>
        private static void Use_Ini(string Key, string Value)
        {
            string Copy = Path.Combine(Path.GetDirectoryName(Shipped_Ini), "Test.ini");
            File.WriteAllLines(Copy, File.ReadAllLines(Shipped_Ini).Select(Line => Line.StartsWith(Key + "=") ? Key + "=" + Value : Line));
            IniFile.ModelConfigIniFilePath = Copy;
        }

        private static string[] Read_Csv(string Pattern)
        {
            // Single throws when no file or more than one file matches, which fails the test.
            return File.ReadAllLines(Directory.GetFiles("Results", Pattern).Single());
        }

        [Fact]
        public void Init_Passes_With_The_Bench_And_Fails_Without_The_Register_Map()
        {
            Assert.True(Test.Init());
            Use_Ini("Map_Excel", "/Config/Missing.xlsx");
            Assert.False(Test.Init());
        }

        [Fact]
        public void Oscilloscope_screenshot_Copies_The_Screen()
        {
            // Clearing first proves that the image on the clipboard came from this call.
            Clipboard.Clear();
            Assert.True(Test.Oscilloscope_screenshot());
            Assert.True(Clipboard.ContainsImage());
            Assert.Contains("800x480", Log.Text);
        }

        [Fact]
        public void Capture_waveform_Triggers_The_Rx_And_Waits_For_The_Trigger()
        {
            Bench.Bench.Given["TRIG"] = "TD";
            Assert.True(Test.Capture_waveform());
            Assert.Equal(128, Bench.Bench.Registers[0x24, 0x52]);
            Assert.Equal(16, Bench.Bench.Registers[0x24, 0x53]);
            Assert.Contains("800x480", Log.Text);

            // The bench now answers :TRIG:STAT? with WAIT instead of TD.
            Bench.Bench.Given["TRIG"] = "WAIT";
            Assert.False(Test.Capture_waveform());
        }

        [Fact]
        public void Loop_Max_Min_Volt_Writes_MATH1_To_The_Csv()
        {
            // The bench returns these for :MEAS:VMAX? and :MEAS:VMIN? on MATH1, and the CSV shows
            // them with four decimals, so "5.25" becomes "5.2500".
            Bench.Bench.Given["MATH1_MAX"] = "5.25";
            Bench.Bench.Given["MATH1_MIN"] = "4.75";
            Assert.True(Test.Loop_Max_Min_Volt());

            string[] Csv = Read_Csv("*-SP.csv");
            Assert.Equal(2, Csv.Length);
            Assert.Equal("Time ,Max_Volt ,Min_Volt ", Csv[0]);
            Assert.EndsWith(" ,5.2500 ,4.7500 ", Csv[1]);
        }

        [Fact]
        public void Loop_Read_PowerSupply_Sets_The_Supply_And_Writes_Its_Output()
        {
            // MEAS:CURR answers PSU_CURR only when OUTP(@1) is ON, so 0.7500 in the CSV also shows
            // that the job turned the output on.
            Bench.Bench.Given["PSU_CURR"] = "0.75";
            Assert.True(Test.Loop_Read_PowerSupply());
            Assert.Equal("5", Bench.Bench.Settings["PowerSupply"]["VOLT(@1)"]);
            Assert.Equal("2", Bench.Bench.Settings["PowerSupply"]["CURR(@1)"]);

            string[] Csv = Read_Csv("*-PowerSupply.csv");
            Assert.Equal(2, Csv.Length);
            Assert.Equal("Time ,Voltage ,Current ", Csv[0]);
            // 5.0000 is the VOLT(@1) setting, echoed by MEAS:VOLT while the output is on.
            Assert.EndsWith(" ,5.0000 ,0.7500 ", Csv[1]);
        }

        [Fact]
        public void FSK_Decoder_Test_Passes_On_TRIM_RESULT_1_And_Turns_The_Generator_Off()
        {
            Bench.Bench.Registers[0x24, 0x54] = 1;
            Assert.True(Test.FSK_Decoder_Test());
            Assert.Equal("OFF", Bench.Bench.Settings["WaveformGenerator"]["OUTP"]);

            // With 0 the job must fail, yet it must still leave the generator off.
            Bench.Bench.Registers[0x24, 0x54] = 0;
            Assert.False(Test.FSK_Decoder_Test());
            Assert.Equal("OFF", Bench.Bench.Settings["WaveformGenerator"]["OUTP"]);
        }

        [Fact]
        public void Auto_Rx_Load_Test_Ranges_Each_Channel_Into_The_Workbook()
        {
            string Workbook = Path.Combine("Results", "Test_Auto_Rx_Load_Test.xlsx");
            // The job writes into a copy, so the template workbook stays unchanged between runs.
            File.Copy(Path.Combine("Results", "Auto_Rx_Load_Test.xlsx"), Workbook, true);
            Use_Ini("Result_Excel_Path", "/" + Workbook);

            // Rx_VRECT and Rx_IOUT lie on the first 0.2 V/div screen, Rx_VOUT needs 2 V/div, Tx_Volt 5 V/div
            Bench.Bench.Given["CHAN1"] = "7.1";
            Bench.Bench.Given["CHAN2"] = "5";
            Bench.Bench.Given["CHAN3"] = "0.35";
            Bench.Bench.Given["CHAN4"] = "14";
            Bench.Bench.Given["ELOAD_VOLT"] = "5";
            Bench.Bench.Given["PSU_CURR"] = "0.5";
            WirelessCharge.User_start_runing = true;
            Assert.True(Test.Auto_Rx_Load_Test());

            ExcelManager excel = new ExcelManager();
            excel.File.Open(Workbook);
            excel.Sheet.Select("Auto_Rx_Load_Test");
            excel.Sheet.Activate();
            // D5:I16 spans 12 rows and 6 columns, and the third column is expected to stay empty.
            excel.Cell.SelectCells("D5", "I16");
            string[,] Cells = excel.Cell.Read();
            for (int Row = 0; Row < 12; Row++)
                Assert.Equal(new[] { "7.1", "5", "", "0.35", "14", "0.5" }, Enumerable.Range(0, 6).Select(Column => Cells[Row, Column]));

            Bench.Bench.Given["ELOAD_VOLT"] = "3.9";
            Assert.False(Test.Auto_Rx_Load_Test());
        }

        [Fact]
        public void ReadINI_Gives_The_Default_For_A_Missing_Key_Section_Or_File()
        {
            Assert.Equal("5", IniFile.ReadINI("Loop_Read_PowerSupply", "Default_Volt", "x", Shipped_Ini));
            Assert.Equal("x", IniFile.ReadINI("Loop_Read_PowerSupply", "Osc_Channel", "x", Shipped_Ini));
            Assert.Equal("x", IniFile.ReadINI("Missing", "Default_Volt", "x", Shipped_Ini));
            // A missing file also yields the default instead of throwing.
            Assert.Equal("x", IniFile.ReadINI("Loop_Read_PowerSupply", "Default_Volt", "x", "Missing.ini"));
        }
    }
}
