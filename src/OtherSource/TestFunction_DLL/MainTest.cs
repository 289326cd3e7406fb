/*
 * Runs bench tests for a wireless-charging setup: hardware initialisation, oscilloscope captures,
 * logging loops for the scope and the power supply, a register-driven decode test, and an
 * electronic-load sweep whose readings go into an Excel sheet. Every public test goes through the
 * single static WirelessCharge instance and takes its settings from the model config INI. The two
 * logging loops and the load sweep keep running while the shared WirelessCharge.User_start_runing
 * flag stays true. Most tests report failure by printing "[ERROR]" and returning false rather than
 * throwing. Init is expected to run first, since it opens the instruments the other methods use.
 */
using GeneralLib;
using JLcLib.Excel;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Other_DLL
{
    public class GeneralTest
    {
        /// <summary>
        /// One static instance shared by every GeneralTest object, so instrument sessions and
        /// register maps opened in Init remain in use by all later test calls.
        /// </summary>
        public static WirelessCharge General = new WirelessCharge();

        public static class TestSetting
        {
            public static string Save_Path = "";
        }

        /// <summary>
        /// Brings up the hardware in a fixed order: the Excel register map, then the I2C adapter,
        /// then the tester instruments. The first failing step throws, the catch prints the
        /// message, and the method returns false, so later steps never run after a failure.
        /// </summary>
        public bool Init()
        {
            try
            {
                bool Result = false;

                // A step runs only when its skip key reads exactly "0", which is also the default;
                // any other value, including "false" or "1", skips it.
                string SkipExcelInit = IniFile.ReadINI("Init_Setting", "SkipExcelInit", "0", IniFile.ModelConfigIniFilePath);
                if (SkipExcelInit == "0")
                {
                    string ExcelPath = IniFile.ReadINI("Init_Setting", "Map_Excel", "", IniFile.ModelConfigIniFilePath);
                    string SheetName = IniFile.ReadINI("Init_Setting", "Excel_Sheet", "", IniFile.ModelConfigIniFilePath);
                    // The INI value is appended with no separator, so it must begin with a path
                    // separator; for example, "\Map.xlsx" gives CurrentDirectory + "\Map.xlsx".
                    ExcelPath = System.Environment.CurrentDirectory + ExcelPath;

                    Result = General.Init_Map_Excel(ExcelPath, SheetName);
                    if (Result == false) throw new Exception("Init Map_Excel fail/初始化Map_Excel失败");
                }

                string SkipFT232Init = IniFile.ReadINI("Init_Setting", "SkipFT232Init", "0", IniFile.ModelConfigIniFilePath);
                if (SkipFT232Init == "0")
                {
                    Result = General.Init_I2C(36, 0.05);
                    if (Result == false) throw new Exception("Init FT232 fail/初始化FT232失败");
                }

                // Unlike the two steps above, tester initialisation has no skip key and always
                // runs.
                Result = General.InitTester();
                if (Result == false) throw new Exception("Init device fail/初始化设备失败");

                return true;
            }
            catch (Exception err)
            {
                Console.WriteLine("[ERROR]:" + err.Message);
                return false;
            }
        }

        /// <summary>
        ///  Capture Oscilloscope screenshot and then COPY to Clipboard
        /// </summary>
        /// <returns></returns>
        public bool Oscilloscope_screenshot()
        {
            bool Result = true;
            try
            {
                // Convert.ToBoolean accepts only "True" or "False" (case-insensitive); any other
                // INI value throws, which the catch turns into a false return.
                bool Color_inversion = Convert.ToBoolean(IniFile.ReadINI("Oscilloscope_screenshot", "Color_inversion", "False", IniFile.ModelConfigIniFilePath));

                string returnValue = "";
                General.Get_Image_Data_From_Oscilloscope(ref returnValue, Color_inversion);
                Console.WriteLine("示波器截图:" + Environment.NewLine + returnValue);

                General.Control_richTextBox_General(WirelessCharge.LogTextBox_GetSet.RichTextBoxWrite, returnValue);
                // Clears two shared static flags on WirelessCharge after the image has been
                // written to the log box.
                WirelessCharge.Save_Excel = false;
                WirelessCharge.Save_Log = false;

                return Result;
            }
            catch (Exception err)
            {
                Console.WriteLine("[ERROR]:" + err.Message);
                return false;
            }
        }

        /// <summary>
        /// Makes the receiver send an ASK waveform, sets up the scope to trigger on it, and retries
        /// up to 10 times. Each try waits 500 ms, so the loop gives up after about 5 s plus call
        /// time and returns false.
        /// </summary>
        public bool Capture_waveform()
        {
            bool Result = false;
            try
            {
                // TRIM_MODE is written before the scope is configured; each TRIM_COMMAND write in
                // the loop below then requests one transmission.
                General.CFS_CWQ2000_RW_Register("TRIM_MODE[7:0]", true, true, 128);//REG52h写128，让Rx发送ASK波形

                General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.Mode, 1, 0, true, "", true); //切换为通道模式

                General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.TimebaseMode, 1, 0, true, "", true); //选择主时基
                General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.ChannelScaleMV, 2, 1, true, "", true); //设置Channal_2垂直比例
                General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.CoupleMode, 2, 0, true, "", true); //设置Channal_2耦合模式

                General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.TimebaseScale, 2, 0.003, true, "", true); //设置时基刻度  3ms/div
                General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.TimebaseOffset, 2, 3, true, "", true); //设置时基偏移量
                General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.TimebaseSampleRate, 2, 6, true, "", true); //设置采样频率   6K/S

                General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.TriggerMode, 2, 0, true, "", true); //设置触发模式-边沿触发
                General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.TriggerEdgeLevel, 2, 0, true, "", true); //设置上升延触发门限
                General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.TriggerEdgeHoldTime, 2, 0.000005, true, "", true);//79个点 //设置保持时间  5us

                // These two calls set trigger status and run status on channel 1 before the
                // capture loop starts.
                General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.TriggerStatus, 1, 0, true, "", true); //触发状态监测 Wait/Running/Auto
                General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.TriggerRunStatus, 1, 0, true, "", true); //触发状态监测 -Stop/Wait/Run



                //开始波形捕获
                for (int i = 0; i < 10; i++)
                {
                    General.CFS_CWQ2000_RW_Register("TRIM_COMMAND[7:0]", true, true, 16); //REG53h 配置Rx通讯指令，让Rx发送ASK波形

                    System.Threading.Thread.Sleep(500);  //等待捕获到波形
                    // A TriggerStatus reading of 1 is taken as a captured waveform. Any other
                    // value leads to another TRIM_COMMAND write on the next pass.
                    if (General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.TriggerStatus, 1, 0, true, "", true) == 1)
                    {
                        General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.DelayedClocks, 2, 10.5, true, "", true);  //设置延时74 --//74个点---10.5--32个点
                        string returnValue = "";
                        General.Get_Image_Data_From_Oscilloscope(ref returnValue, false);
                        Console.WriteLine("成功捕获到Rx发送的ASK波形:" + Environment.NewLine + returnValue);                        
                        General.Control_richTextBox_General(WirelessCharge.LogTextBox_GetSet.RichTextBoxWrite, returnValue);
                        Result = true;
                        break;
                    }
                }

                // Result stays false only when all 10 tries pass without a trigger.
                if (!Result) Console.WriteLine("[ERROR]: 目标波形没有出现 ");

                return Result;
            }
            catch (Exception err)
            {
                Console.WriteLine("[ERROR]:" + err.Message);
                return false;
            }
        }

        /// <summary>
        ///  示波器：循环读取ch1的最大最小值并显示
        /// </summary>
        /// <returns></returns>
        public bool Loop_Max_Min_Volt()
        {
            // Logs the maximum and minimum of the scope's MATH1 trace to a timestamped CSV under
            // Results, one row per interval, until the shared run flag is cleared.
            bool Result = true;
            string Path = Environment.CurrentDirectory + @"/Results/";
            string ExcelName = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-SP.csv";
            // The stream is opened before the try, so a missing Results folder throws straight to
            // the caller and no "[ERROR]" line is printed.
            FileStream fs = new FileStream(Path + ExcelName, FileMode.Create, FileAccess.Write);    //存数据为逻辑线性表
            StreamWriter sw = new StreamWriter(fs);

            try
            {
                // Channel is parsed and printed but is not used in the queries, which always
                // address MATH1.
                int Channel = int.Parse(IniFile.ReadINI("Loop_Max_Min_Volt", "Osc_Channel", "1", IniFile.ModelConfigIniFilePath));
                int Intervals = int.Parse(IniFile.ReadINI("Loop_Max_Min_Volt", "Intervals_ms", "10", IniFile.ModelConfigIniFilePath));
                Console.WriteLine("[SETTING]  Osc_Channel:MATH1 \t Intervals:{1}ms \t User_start_runing:{2}", Channel, Intervals, WirelessCharge.User_start_runing);

                string returnValue = "";
                Console.WriteLine("[PATH]  Excel_file/数据表保存路径:" + Environment.NewLine + Path + ExcelName);    
                returnValue = "Time ,Max_Volt ,Min_Volt ";
                Console.WriteLine(returnValue);                
                sw.WriteLine(returnValue);

                // do/while runs the body once before checking the flag, so at least one row is
                // written even if User_start_runing is already false.
                do
                {                 
                    // The measurement type is the same for both calls; the raw query strings
                    // ":MEAS:VMAX? MATH1" and ":MEAS:VMIN? MATH1" decide which value comes back.
                    double Mathmax = General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Get.ChannelMeasurement_Min, 1, 0, false, ":MEAS:VMAX? MATH1", false);
                    double Mathmin = General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Get.ChannelMeasurement_Min, 1, 0, false, ":MEAS:VMIN? MATH1", false);

                    // Each value is rounded to four decimals, so a reading of 3.14159 is written
                    // as "3.1416" after the timestamp.
                    returnValue = string.Format("{0} ,{1:f4} ,{2:f4} ", DateTime.Now, Mathmax, Mathmin);
                    Console.WriteLine(returnValue);
                    
                    sw.WriteLine(returnValue);

                    System.Threading.Thread.Sleep(Intervals);
                }
                while (WirelessCharge.User_start_runing);
            }
            catch (Exception err)
            {
                Console.WriteLine("[ERROR]:" + err.Message);
                Result = false;
            }
            finally
            {
                // Closing the writer before the stream flushes buffered rows into the file; the
                // path is printed again so it shows after a long run.
                if (sw != null) sw.Close();
                if (fs != null) fs.Close();
                Console.WriteLine("[PATH]  Excel_file/数据表保存路径:" + Environment.NewLine + Path + ExcelName);
            }

            return Result;
        }

        /// <summary>
        ///  电源：循环读取输出电压电流数据并显示
        /// </summary>
        /// <returns></returns>
        public bool Loop_Read_PowerSupply()
        {
            // Sets supply channel 1 to the INI current limit and voltage, then logs its measured
            // voltage and current to a timestamped CSV every interval until the run flag is
            // cleared.
            bool Result = true;
            WirelessCharge.Enable_Power_Protection = false;

            string Path = Environment.CurrentDirectory + @"/Results/";
            string ExcelName = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-PowerSupply.csv";

            // These parses happen outside the try, so a non-numeric INI value throws to the caller
            // before the supply is touched.
            int Intervals = int.Parse(IniFile.ReadINI("Loop_Read_PowerSupply", "Intervals_ms", "10", IniFile.ModelConfigIniFilePath));
            double Default_Volt = double.Parse(IniFile.ReadINI("Loop_Read_PowerSupply", "Default_Volt", "0", IniFile.ModelConfigIniFilePath));
            double CH1_Current_Limit = double.Parse(IniFile.ReadINI("Loop_Read_PowerSupply", "CH1_Current_Limit", "2", IniFile.ModelConfigIniFilePath));

            // The current limit is applied before the voltage, so the new output voltage already
            // has the configured limit when it takes effect.
            General.Get_Set_PowerSupply(1, WirelessCharge.Power_GetSet.Set.Current, CH1_Current_Limit, true, true);
            General.Get_Set_PowerSupply(1, WirelessCharge.Power_GetSet.Set.Volt, Default_Volt, true, true);

            FileStream fs = new FileStream(Path + ExcelName, FileMode.Create, FileAccess.Write);    //存数据为逻辑线性表
            StreamWriter sw = new StreamWriter(fs);

            try
            {
                Console.WriteLine("[SETTING]  Intervals:{0}ms \t User_start_runing:{1}", Intervals, WirelessCharge.User_start_runing);
             
                string returnValue = "";
                Console.WriteLine("[PATH]  Excel_file/数据表保存路径:" + Environment.NewLine + Path + ExcelName);
                returnValue = "Time ,Voltage ,Current ";
                Console.WriteLine(returnValue);
                sw.WriteLine(returnValue);

                // As in the scope loop, at least one sample is taken even if the run flag is
                // already false.
                do
                {
                    double Volt = General.Get_Set_PowerSupply(1, WirelessCharge.Power_GetSet.Get.Volt, 0, false, true);
                    double Current = General.Get_Set_PowerSupply(1, WirelessCharge.Power_GetSet.Get.Current, 0, false, true);

                    returnValue = string.Format("{0} ,{1:f4} ,{2:f4} ", DateTime.Now, Volt, Current);
                    Console.WriteLine(returnValue);
                    sw.WriteLine(returnValue);

                    System.Threading.Thread.Sleep(Intervals);
                }
                while (WirelessCharge.User_start_runing);
            }
            catch (Exception err)
            {
                Console.WriteLine("[ERROR]:" + err.Message);
                Result = false;
            }
            finally
            {
                if (sw != null) sw.Close();
                if (fs != null) fs.Close();
                Console.WriteLine("[PATH]  Excel_file/数据表保存路径:" + Environment.NewLine + Path + ExcelName);
            }

            return Result;
        }

        /// <summary>
        ///  FSK解码测试
        /// </summary>
        /// <returns></returns>
        public bool FSK_Decoder_Test()
        {
            // Plays a stored arbitrary sequence from the waveform generator and asks the receiver
            // to decode it. The test passes as soon as TRIM_RESULT reads 1 within 10 tries. The
            // generator output is switched off in finally on every exit path.
            bool Result = false;
            try
            {
                General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.TriggerRunStatus, 1, 0, true, "", true); //切换为Run
                // Waits 2 s after switching the scope to Run before the generator is configured.
                System.Threading.Thread.Sleep(2000);

                General.Get_Set_WaveformGenerator(WirelessCharge.WaveGenGetSet.Set, "OUTP ON", true);
                General.Get_Set_WaveformGenerator(WirelessCharge.WaveGenGetSet.Set, "FUNC ARB", true);
                General.Get_Set_WaveformGenerator(WirelessCharge.WaveGenGetSet.Set, "DISP:UNIT:VOLT HIGHlow", true);

                // Clears the generator's volatile arbitrary-waveform memory before the sequence
                // file is loaded from internal storage and selected as the arbitrary function.
                General.Get_Set_WaveformGenerator(WirelessCharge.WaveGenGetSet.Set, "DATA:VOL:CLE", true);
                General.Get_Set_WaveformGenerator(WirelessCharge.WaveGenGetSet.Set, "MMEM:LOAD:DATA \"Int:\\MYSEQ.SEQ\"", true);
                General.Get_Set_WaveformGenerator(WirelessCharge.WaveGenGetSet.Set, "FUNC:ARB \"Int:\\MYSEQ.SEQ\"", true);


                // High and low levels are set in the high/low display mode chosen above. Output is
                // switched on again after loading, followed by a 340 ms pause before the receiver
                // is armed.
                General.Get_Set_WaveformGenerator(WirelessCharge.WaveGenGetSet.Set, "VOLT:HIGH 4", true);
                General.Get_Set_WaveformGenerator(WirelessCharge.WaveGenGetSet.Set, "VOLT:LOW 0", true);
                General.Get_Set_WaveformGenerator(WirelessCharge.WaveGenGetSet.Set, "OUTP ON", true);
                System.Threading.Thread.Sleep(340);

                // Same mode write as in Capture_waveform; it must come before the TRIM_COMMAND
                // writes in the loop.
                General.CFS_CWQ2000_RW_Register("TRIM_MODE[7:0]", true, true, 128);//REG52h写128，让Rx发送ASK波形


                //开始波形捕获
                System.Threading.Thread.Sleep(20);
                Stopwatch watch = new Stopwatch();
                watch.Start();
                int returnValue = 0;

                // Each try sends command 17, waits 50 ms, then reads TRIM_RESULT. With the 20 ms
                // pause, that is about 70 ms per try plus register time, and the stopwatch prints
                // the total.
                for (int i = 0; i < 10; i++)
                {
                    System.Threading.Thread.Sleep(20);  
                    General.CFS_CWQ2000_RW_Register("TRIM_COMMAND[7:0]", true, true, 17); //REG53h 配置Rx通讯指令，让Rx发送09A(17)ASK波形
                    System.Threading.Thread.Sleep(50);
                    // Called with false as the third argument, so the int it returns is used as
                    // the TRIM_RESULT reading; only 1 counts as a pass.
                    returnValue = General.CFS_CWQ2000_RW_Register("TRIM_RESULT[7:0]", true,false,255);
                    if (returnValue == 1)
                    {
                        Console.WriteLine("测试通过(Pass)");
                        Result = true;
                        break; //跳出for循环
                    }
                }

                watch.Stop();
                Console.WriteLine("Used time: {0}ms \t ReturnValue: {1}", watch.ElapsedMilliseconds, returnValue);

                // The raw ":STOP" command is sent only on the non-exception path. The finally
                // block still turns off generator output in both cases.
                General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Get.ChannelMeasurement_Max, 1, 0, false, ":STOP", true); //切换为Stop

                return Result;
            }
            catch (Exception err)
            {
                Console.WriteLine("[ERROR]:" + err.Message);
                return false;
            }
            finally
            {
                // Runs after the return value is fixed, including after an exception, so the
                // generator is never left driving the receiver.
                General.Get_Set_WaveformGenerator(WirelessCharge.WaveGenGetSet.Set, "OUTP OFF", true);
            }
        }

        /// <summary>
        /// 示波器：逐步调整量程和偏移，测量通道的准确电压
        /// </summary>
        private double Measure_Accurate_Voltage(int Channel, bool Display = true, double Offset_V = 7)
        {
            // Measures a channel's mean by starting at 0.2 V/div with offset Offset_V and widening
            // to 2 then 5 V/div while the mean is above 1000, which the code treats as out of
            // range. It then re-centres the offset on the coarse value and re-measures at 0.2
            // V/div. Example: 7.3 V with offset 7 reads below 1000 at 0.2 V/div and is returned at
            // once.
            double Result = 0;
            double Fine_Result = 0;
            int i = 0;

            // At most two passes. If neither pass breaks out, the last Result is returned even if
            // it is still above 1000.
            while (i < 2) //2次不成功则退出
            {
                try
                {
                    //先用最小量程和预期偏移测量
                    General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.ChannelScaleV, Channel, 0.2, false, "", true);
                    General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.ChannelOffset, Channel, Offset_V, false, "", true);
                    Result = General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Get.ChannelMeasurement_Mean, Channel, 0, false, "", false);

                    // A first reading of 1000 or below takes the else branch and is returned
                    // without re-centring.
                    if (Result > 1000)
                    {
                        //超出量程，放大量程再测
                        General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.ChannelScaleV, Channel, 2, false, "", true);
                        General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.ChannelOffset, Channel, Offset_V, false, "", true);
                        Result = General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Get.ChannelMeasurement_Mean, Channel, 0, false, "", false);

                        if (Result > 1000)
                        {
                            General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.ChannelScaleV, Channel, 5, false, "", true);
                            General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.ChannelOffset, Channel, Offset_V, false, "", true);
                            Result = General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Get.ChannelMeasurement_Mean, Channel, 0, false, "", false);

                            //以粗测值为偏移，回到2V量程
                            General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.ChannelScaleV, Channel, 2, false, "", true);
                            // The 5 V/div reading becomes the offset for a 2 V/div measurement,
                            // which narrows the value before the finest scale is tried.
                            General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.ChannelOffset, Channel, Result, false, "", true);
                            Result = General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Get.ChannelMeasurement_Mean, Channel, 0, false, "", false);
                        }

                        //以测得值为偏移，用最小量程精测
                        General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.ChannelScaleV, Channel, 0.2, false, "", true);
                        // Centring the offset on the previous reading keeps the trace on screen at
                        // 0.2 V/div. If that fine mean is in range, it replaces Result.
                        General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.ChannelOffset, Channel, Result, false, "", true);
                        Fine_Result = General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Get.ChannelMeasurement_Mean, Channel, 0, false, "", false);

                        // If the fine reading is still out of range, 1 V/div is tried with the
                        // same offset. That result then centres a final 0.2 V/div measurement.
                        if (Fine_Result > 1000)
                        {
                            General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.ChannelScaleV, Channel, 1, false, "", true);
                            General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.ChannelOffset, Channel, Result, false, "", true);
                            Fine_Result = General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Get.ChannelMeasurement_Mean, Channel, 0, false, "", false);

                            General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.ChannelScaleV, Channel, 0.2, false, "", true);
                            General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.ChannelOffset, Channel, Fine_Result, false, "", true);
                            Result = General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Get.ChannelMeasurement_Mean, Channel, 0, false, "", false);

                            // If the final fine reading is still above 1000, the loop runs the
                            // full sequence a second time.
                            if (Result < 1000) break;
                        }
                        else
                        {
                            Result = Fine_Result;
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                catch
                {
                }
                // Exceptions from any scope call are swallowed, so a failed pass counts as one of
                // the two attempts and the last good Result is kept.
                i++;
            }

            // Display defaults to true; the load sweep passes false to keep its console output to
            // one summary line per step.
            if (Display) Console.WriteLine("Osc_measure_accurate_voltage(CHAN:{0}) :  {1}V", Channel, Result);
            return Result;
        }

        /// <summary>
        /// 自动RX加载-并记录数据
        /// </summary>      
        public bool Auto_Rx_Load_Test()
        {
            // Powers the transmitter, waits for the receiver to come up, then steps the electronic
            // load through the milliamp values in C5:C16 of the "Auto_Rx_Load_Test" sheet. At each
            // step it measures four scope channels and the supply current and writes them back to
            // the same workbook, which stays open and visible.
            bool Result = true;
            WirelessCharge.Enable_Power_Protection = false;
            WirelessCharge.Save_Excel = false; //不写入Map_Excel，因为“General.Init_Map_Excel("", "", false, false);”时没有选择文件

            //**************（1）获取ini参数**************
            string Excel_file = Environment.CurrentDirectory + IniFile.ReadINI("Auto_Rx_Load_Test", "Result_Excel_Path", "", IniFile.ModelConfigIniFilePath);
            // Most of these keys default to an empty string, so a missing key makes int.Parse or
            // double.Parse throw here, outside any try, and the exception reaches the caller.
            int OSC_CHAN_Rx_VRECT = int.Parse(IniFile.ReadINI("Auto_Rx_Load_Test", "OSC_CHAN_Rx_VRECT", "", IniFile.ModelConfigIniFilePath));
            int OSC_CHAN_Rx_VOUT = int.Parse(IniFile.ReadINI("Auto_Rx_Load_Test", "OSC_CHAN_Rx_VOUT", "", IniFile.ModelConfigIniFilePath));
            int OSC_CHAN_Rx_IOUT_mv = int.Parse(IniFile.ReadINI("Auto_Rx_Load_Test", "OSC_CHAN_Rx_IOUT_mv", "", IniFile.ModelConfigIniFilePath));
            int OSC_CHAN_Tx_Volt = int.Parse(IniFile.ReadINI("Auto_Rx_Load_Test", "OSC_CHAN_Tx_Volt", "", IniFile.ModelConfigIniFilePath));

            double Tx_VIN_V = double.Parse(IniFile.ReadINI("Auto_Rx_Load_Test", "Tx_VIN_V", "", IniFile.ModelConfigIniFilePath));
            double Tx_CURR_A = double.Parse(IniFile.ReadINI("Auto_Rx_Load_Test", "Tx_CURR_A", "", IniFile.ModelConfigIniFilePath));
            int Rx_Timeout = int.Parse(IniFile.ReadINI("Auto_Rx_Load_Test", "Rx_Timeout", "", IniFile.ModelConfigIniFilePath));
            int Rx_Load_Duration = int.Parse(IniFile.ReadINI("Auto_Rx_Load_Test", "Rx_Load_Duration", "", IniFile.ModelConfigIniFilePath));

            Console.WriteLine("[SETTING]  ExcelFilePath: \r\n{0}", Excel_file);
            Console.WriteLine("[SETTING]  OSC_CHAN_Rx_VRECT: {0} ", OSC_CHAN_Rx_VRECT);
            Console.WriteLine("[SETTING]  OSC_CHAN_Rx_VOUT: {0} ", OSC_CHAN_Rx_VOUT);
            Console.WriteLine("[SETTING]  OSC_CHAN_Rx_IOUT_mv: {0} ", OSC_CHAN_Rx_IOUT_mv);
            Console.WriteLine("[SETTING]  OSC_CHAN_Tx_Volt: {0} ", OSC_CHAN_Tx_Volt);
            Console.WriteLine("[SETTING]  Power_Supply_CH1  Tx_VIN:{0} V \t Tx_CURR:{1} A", Tx_VIN_V, Tx_CURR_A);
            Console.WriteLine("[SETTING]  Rx_Timeout: {0} ms", Rx_Timeout);
            Console.WriteLine("[SETTING]  Rx_Load_Duration: {0} ms", Rx_Load_Duration);



            //**************（2）读取excel里面的状态机**************
            //*************************************************
            ExcelManager excel = new ExcelManager();
            // The workbook is opened visibly and is not closed or saved here, so results remain in
            // the open Excel window.
            excel.Visible = true; //显示excel窗口
            excel.File.Open(Excel_file);
            excel.Sheet.Select("Auto_Rx_Load_Test");  // 激活Sheet
            excel.Sheet.Activate();  // Make sheet visible 

            // Reads the 12 load set-points; a single-column range comes back as a 2-D array with
            // one entry per row.
            excel.Cell.SelectCells("C5", "C16");    // Set the cell range
            string[,] Data = excel.Cell.Read();     //读取之前填写的数据 




            //**************（3）设置Tx输入条件**************
            //******************************************

            General.Get_Set_PowerSupply(1, WirelessCharge.Power_GetSet.Set.Current, Tx_CURR_A, true, true);
            // Current limit first, then voltage, as in Loop_Read_PowerSupply.
            General.Get_Set_PowerSupply(1, WirelessCharge.Power_GetSet.Set.Volt, Tx_VIN_V, true, true);

            // The load is set to 0 A before waiting for start-up, so the receiver comes up
            // unloaded.
            General.Get_Set_Eload_Current(0, true, WirelessCharge.Eload_GetSet.Set); // 设置Eload 安全电流

            General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.TriggerRunStatus, 1, 0, true, "", true); //切换为Run
            General.Get_Set_Oscilloscope(WirelessCharge.OscGetSet.Set.TimebaseScale, 1, 0.0001, true); //设置时基刻度为0.1ms


            //等待Rx_VOUT电压超过4V；然后再写入Excel
            System.Diagnostics.Stopwatch watch = new Stopwatch();
            watch.Start();
            double High_Level = 0;
            long currentTime = 0;

            // Polls the load's charged-current reading about every millisecond until it reaches 4.
            // If Rx_Timeout ms pass first, the method returns false without running the sweep.
            do
            {
                High_Level = General.Get_Set_Eload_Current(0, false, WirelessCharge.Eload_GetSet.Get_Charged_Current);
                currentTime = watch.ElapsedMilliseconds;
                if (currentTime > Rx_Timeout)
                {
                    Console.WriteLine("[Warning]: Rx_Timeout / Rx电压低, 等待超时!  已等待:{0}ms", currentTime);
                    // This early return leaves the supply set and the workbook open.
                    return false;
                }
                System.Threading.Thread.Sleep(1);
            }
            while (High_Level < 4);

            watch.Stop();
            Console.WriteLine("启动用时(从Tx上电到Rx_VOUT电压超过4V):{0}ms", currentTime);

            double load = 0; //初始化load

            try
            {
                string returnValue = "";
                // Rows starts at 5, the first row of C5:C16, and advances once per load, so each
                // step's readings are written with the row number of the set-point that produced
                // them.
                int Rows = 5; // first Rows index to write in Excel

                //**************（5）依次写入各个工作阶段以及输入输出数据**************
                //*****************************************************
                foreach (string cell in Data)
                {
                    // Cell values are in mA; "500" becomes a 0.5 A load. An empty or non-numeric
                    // cell throws, and the catch ends the sweep with false.
                    load = double.Parse(cell) / 1000;       // mA convert to A

                    General.Get_Set_Eload_Current(load, false, WirelessCharge.Eload_GetSet.Set);
                    Console.WriteLine("Set_Eload:{0:f4}A   Load_Duration:{1}ms", load, Rx_Load_Duration);
                    // Waits for the load step to settle before any measurement is taken.
                    System.Threading.Thread.Sleep(Rx_Load_Duration);

                    // Write Rx_Vrect value to Map_Excel
                    double Rx_Vrect = Measure_Accurate_Voltage(OSC_CHAN_Rx_VRECT, false, Tx_VIN_V + 2);
                    // Each channel gets its own starting offset: Tx_VIN_V + 2 for VRECT, 7 for
                    // VOUT, 0.5 for IOUT, and Tx_VIN_V for the transmitter voltage. This means the
                    // first 0.2 V/div reading in Measure_Accurate_Voltage is often already in
                    // range.
                    double Rx_Vout = Measure_Accurate_Voltage(OSC_CHAN_Rx_VOUT, false, 7);
                    double Rx_Ioutmv = Measure_Accurate_Voltage(OSC_CHAN_Rx_IOUT_mv, false, 0.5);
                    double Tx_Vout = Measure_Accurate_Voltage(OSC_CHAN_Tx_Volt, false, Tx_VIN_V);
                    double Input_Current = General.Get_Set_PowerSupply(1, WirelessCharge.Power_GetSet.Get.Current, 0, false, true);

                    //写到Excel
                    returnValue = string.Format("Set_Eload:{0:f4}A  Rx_VRECT:{1:f4}V  Rx_VOUT:{2:f4}V  Rx_IOUTmv:{3:f4}V  Tx_Volt:{4:f4}V  Tx_Curr:{5:f4}A",
                        load, Rx_Vrect, Rx_Vout, Rx_Ioutmv, Tx_Vout, Input_Current);
                    Console.WriteLine(returnValue);

                    // The first argument selects the target column for each quantity; Rows keeps
                    // all five values on the current step's row.
                    excel.Cell.Write(4, Rows, Rx_Vrect.ToString());
                    excel.Cell.Write(5, Rows, Rx_Vout.ToString());
                    excel.Cell.Write(7, Rows, Rx_Ioutmv.ToString());
                    excel.Cell.Write(8, Rows, Tx_Vout.ToString());
                    excel.Cell.Write(9, Rows, Input_Current.ToString());
                    Rows++;

                    // Checked after the row is written, so clearing the run flag stops the sweep
                    // only once the current step has been recorded.
                    if (!WirelessCharge.User_start_runing) break;
                }
            }
            catch (Exception err)
            {
                Console.WriteLine("[ERROR]:" + err.Message);
                Result = false;
            }
            finally
            {
                // Prints the workbook path on both success and failure of the sweep.
                Console.WriteLine("[PATH]  Excel_file/数据表保存路径:" + Environment.NewLine + Excel_file);
            }

            // True unless the sweep threw; the timeout case has already returned false above.
            return Result;
        }
    }


}
