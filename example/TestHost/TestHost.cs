// The host program's part: loads TestFunction_DLL, hands WirelessCharge its log box and runs
// GeneralTest's jobs with Start and Stop. Start it in its output folder, where Config/ and Results/ are.
using GeneralLib;
using Other_DLL;
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace TestHost
{
    /// <summary>
    /// Form that lists GeneralTest's jobs, runs the chosen one on a worker thread and prints PASS
    /// or FAIL into the same box WirelessCharge writes its log to.
    /// </summary>
    public class Host_Form : Form
    {
        private GeneralTest Test = new GeneralTest();
        private RichTextBox Log = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true };
        private ComboBox Jobs = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
        private Button Start_Stop = new Button { Dock = DockStyle.Top, Text = "Start" };

        public Host_Form()
        {
            Text = "TestHost";
            Size = new Size(640, 480);
            // Docking follows reverse collection order, so Jobs (added last) takes the top edge,
            // the button sits below it and Log fills the remaining space.
            Controls.AddRange(new Control[] { Log, Start_Stop, Jobs });
            // The field is static, so Control_richTextBox_General on any WirelessCharge instance
            // appends to this form's Log.
            WirelessCharge.richTextBox_General = Log;

            // 公开的无参数bool方法即为测试项：Init与各测试
            Jobs.Items.AddRange(typeof(GeneralTest).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(Job => Job.ReturnType == typeof(bool) && Job.GetParameters().Length == 0).Select(Job => Job.Name).ToArray());
            // This throws if no method matched the filter, since index 0 would not exist.
            Jobs.SelectedIndex = 0;
            Start_Stop.Click += Start_Stop_Click;
        }

        private void Start_Stop_Click(object sender, EventArgs e)
        {
            // The button text doubles as the running state: Stop only clears User_start_runing and
            // does not interrupt the thread, and the text returns to Start when the job's thread
            // finishes.
            if (Start_Stop.Text == "Stop")
            {
                WirelessCharge.User_start_runing = false;
                return;
            }

            // The selection is read here on the UI thread, because the worker reaches controls
            // only through Invoke.
            string Job = (string)Jobs.SelectedItem;
            WirelessCharge.User_start_runing = true;
            Start_Stop.Text = "Stop";

            Thread Run = new Thread(() =>
            {
                bool Pass = false;
                try
                {
                    // An exception thrown inside the job arrives wrapped in
                    // TargetInvocationException; its message goes to the console and Pass stays
                    // false, so the log shows FAIL.
                    Pass = (bool)typeof(GeneralTest).GetMethod(Job).Invoke(Test, null);
                }
                catch (TargetInvocationException err)
                {
                    Console.WriteLine("[ERROR]:" + err.InnerException.Message);
                }
                // Form.Invoke runs the update on the UI thread and blocks the worker until it is
                // done.
                Invoke(new Action(() =>
                {
                    Log.AppendText(Job + (Pass ? ": PASS" : ": FAIL") + Environment.NewLine);
                    Start_Stop.Text = "Start";
                }));
            }) { IsBackground = true };
            // STA lets job code set the clipboard directly, so Get_Image_Data_From_Oscilloscope
            // takes its STA branch; IsBackground lets the process exit while a job is still
            // running.
            Run.SetApartmentState(ApartmentState.STA);
            Run.Start();
        }

        [STAThread]
        static void Main()
        {
            Application.Run(new Host_Form());
        }
    }
}
