/*
 * Builds a borderless, full-screen settings window with three image tab pages: backlight level,
 * suspend timeouts and touch calibration. The pages are switched by image buttons rather than by
 * the tab strip. Main shows the form only when a named mutex shows no other running instance.
 * Backlight changes go to the HAL through KernelIoControl, starting from the level read in the
 * constructor and kept in brightness. Each timeout list maps its index to seconds, writes a
 * registry value and signals the power manager to reload. The constructor turns full-screen mode
 * on through FSEngine, and Form1_Closed turns it off.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;

using System.Windows.Forms;

namespace DorviNor
{
    public class Form1 : System.Windows.Forms.Form
    {

        /// <summary>
        /// Win32 error code that GetLastWin32Error returns when CreateMutexW opened a mutex that
        /// already existed.
        /// </summary>
        private const int ERROR_ALREADY_EXISTS = 0xB7;

        // system parameter actions for the suspend timeout on battery power
        private const uint SPI_SETBATTERYIDLETIMEOUT = 0xFB;
        private const uint SPI_GETBATTERYIDLETIMEOUT = 0xFC;
        // system parameter actions for the suspend timeout on external power
        private const uint SPI_SETEXTERNALIDLETIMEOUT = 0xFD;
        private const uint SPI_GETEXTERNALIDLETIMEOUT = 0xFE;
        private const uint ERROR_RESOURCE_DISABLED = 4309;

        [DllImport("coredll.dll", SetLastError = true)]
        private static extern bool KernelIoControl(int dwIoControlCode, IntPtr lpInBuf,
                                                   int nInBufSize, byte[] lpOutBuf, int nOutBufSize,
                                                   ref int lpBytesReturned);
        [DllImport("coredll.dll", SetLastError = true)]
        static extern bool TouchCalibrate();
        [DllImport("coredll.dll", EntryPoint = "CreateMutexW", SetLastError = true)]
        private static extern int CreateMutex(IntPtr lpMutexAttributes, bool InitialOwner, string MutexName);
        
        // Find out if there is another instance running
        public static bool IsInstanceRunning()
        {
            // The mutex is named after the assembly, so every copy of this program contends for
            // the same name.
            string sName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;

            // One way to find another running process
            int hMutex = CreateMutex(IntPtr.Zero, true, sName);
            // A zero handle means creation failed, which is reported as no other instance. The
            // handle is kept open, so the mutex lasts as long as this process.
            if (hMutex != 0)
            {
                if (Marshal.GetLastWin32Error() == ERROR_ALREADY_EXISTS)
                {
                    // There is another instance running
                    return true;
                }
                else
                {
                    // There is no other instance running
                    return false;
                }
            }
            else
                // There is no other instance running
                return false;
        }


        // Form1
        public Form1()
        {
            // The tab pages must exist before InitializeComponent runs, because it adds buttons to
            // them; if they were built later, those Controls.Add calls would hit null fields.
            this.backlightTabPage = new ImageTabPage("backlightTabPage", "NorsaNex.backlight_tabpage_background.png");
            this.powerMgntTabPage = new ImageTabPage("powerMgntTabPage", "NorsaNex.power_tabpage_background.png");
            this.calibrationTabPage = new ImageTabPage("calibrationTabPage", "NorsaNex.calibration_tabpage_background.png");
            InitializeComponent();
            this.ControlBox = false;
            // Moving the tab control 26 pixels up and 5 pixels left places its top edge, where the
            // tab strip is drawn by default, outside the form. Pages are then switched with the
            // back and next buttons.
            this.tabControl1.Location = new Point(-5, -26);
            this.tabControl1.Controls.Add(this.backlightTabPage);
            this.tabControl1.Controls.Add(this.powerMgntTabPage);
            this.tabControl1.Controls.Add(this.calibrationTabPage);

            // read currently set brightness value
            int rtn = 0;
            byte[] brr = new byte[0];
            // Reads the current level by passing an input size of 9 with no buffer; the count
            // written to rtn is taken as the brightness. tabBL shows it in hex, which matches
            // decimal for 1 through 8.
            KernelIoControl(IOCTL_HAL_BL_CONTROL, IntPtr.Zero, 9, brr, 0, ref rtn);
            this.brightness = rtn;
            this.tabBL.Text = String.Format("  {0:X}", this.brightness);

            this.fse = new FSEngine();
            fse.InitFullScreen();
            // The desktop work area is stored in fse.rtDesktop before DoFullScreen(true) runs;
            // Form1_Closed later calls DoFullScreen(false).
            Utilities.SystemParametersInfo(Utilities.SPI_GETWORKAREA, 0, ref fse.rtDesktop, 0);
            fse.DoFullScreen( true );
        }

        protected override void Dispose(bool disposing)
        {
            this.fse.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the buttons, label and lists, places them on the three pages and wires up their
        /// handlers. It relies on the tab page fields already set by the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            this.tabControl1 = new TabControl();
            this.tabBL = new Label();
            this.comboBox2 = new ComboBox();
            this.comboBox1 = new ComboBox();
            // tab button setting
            this.button2 = new CustomImageButton(25, 200, 58, 24, "NorsaNex.power_tabpage_back_button_down.png",
                                                 "NorsaNex.power_tabpage_back_button_up.png");
            this.button3 = new CustomImageButton(25, 200, 58, 24, "NorsaNex.calibration_tabpage_back_button_down.png",
                                                 "NorsaNex.calibration_tabpage_back_button_up.png");
            this.button4 = new CustomImageButton(237, 200, 58, 24, "NorsaNex.power_tabpage_next_button_down.png",
                                                 "NorsaNex.power_tabpage_next_button_up.png");
            this.button6 = new CustomImageButton(237, 200, 58, 24, "NorsaNex.backlight_tabpage_next_button_down.png",
                                                 "NorsaNex.backlight_tabpage_next_button_up.png");
            this.tabBtn_Calibration = new CustomImageButton(183, 100, 114, 50, "NorsaNex.calibration_tabpage_calibrate_button_down.png",
                                                            "NorsaNex.calibration_tabpage_calibrate_button_up.png");

            // end of tab button

            this.button1 = new CustomImageButton(425, 19, 47, 47, "NorsaNex.backlight_tabpage_exit_button_down.png",
                                                 "NorsaNex.backlight_tabpage_exit_button_up.png");
            this.tabButton_up = new CustomImageButton(304, 113, 48, 50, "NorsaNex.backlight_tabpage_plus_button_down.png",
                                                      "NorsaNex.backlight_tabpage_plus_button_up.png");
            this.tabButton_down = new CustomImageButton(130, 113, 47, 50, "NorsaNex.backlight_tabpage_minus_button_down.png",
                                                        "NorsaNex.backlight_tabpage_minus_button_up.png");

            // 
            // tabControl1
            //
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new Size(490, 303);
            // backLightTabPage
            this.backlightTabPage.Controls.Add(this.button1);
            this.backlightTabPage.Controls.Add(this.button6);
            this.backlightTabPage.Controls.Add(this.tabBL);
            this.backlightTabPage.Controls.Add(this.tabButton_down);
            this.backlightTabPage.Controls.Add(this.tabButton_up);
            this.backlightTabPage.Location = new Point(4, 22);
            this.backlightTabPage.Size = new Size(472, 271);
            this.backlightTabPage.Text = "Backlight";
            this.button6.Click += new EventHandler(this.button6_Click);
            this.button1.Click += new EventHandler(this.button1_Click);
            this.tabBL.Font = new Font("Tahoma", 20);
            this.tabBL.Location = new Point(215, 119);
            this.tabBL.Size = new Size(51, 37);
            this.tabBL.Text = " 8";
            this.tabBL.BackColor = Color.FromArgb( 142, 191, 250 );
            this.tabButton_down.Click += new EventHandler(this.tabButton_down_Click);
            this.tabButton_up.Click += new EventHandler(this.tabButton_up_Click);
            // powerMgntTabPage
            this.powerMgntTabPage.Controls.Add(this.button4);
            this.powerMgntTabPage.Controls.Add(this.comboBox2);
            this.powerMgntTabPage.Controls.Add(this.comboBox1);
            this.powerMgntTabPage.Controls.Add(this.button2);
            this.powerMgntTabPage.Location = new Point(4, 22);
            this.powerMgntTabPage.Size = new Size(312, 239);
            this.powerMgntTabPage.Text = "Suspend";
            this.button4.Click += new EventHandler(this.button4_Click);
            this.comboBox2.Items.Add("After 1 minute");
            this.comboBox2.Items.Add("After 2 minutes");
            this.comboBox2.Items.Add("After 3 minutes");
            this.comboBox2.Items.Add("After 4 minutes");
            this.comboBox2.Items.Add("After 5 minutes");
            this.comboBox2.Items.Add("After 10 minutes");
            this.comboBox2.Items.Add("After 30 minutes");
            this.comboBox2.Items.Add("Never");
            this.comboBox2.Location = new Point(42, 138);
            this.comboBox2.Size = new Size(192, 22);
            this.comboBox2.SelectedIndexChanged += new EventHandler(this.comboBox2_SelectedIndexChanged);
            this.comboBox1.Items.Add("After 1 minute");
            this.comboBox1.Items.Add("After 2 minutes");
            this.comboBox1.Items.Add("After 3 minutes");
            this.comboBox1.Items.Add("After 4 minutes");
            this.comboBox1.Items.Add("After 5 minutes");
            this.comboBox1.Items.Add("After 10 minutes");
            this.comboBox1.Items.Add("After 30 minutes");
            this.comboBox1.Items.Add("Never");
            this.comboBox1.Location = new Point(42, 60);
            this.comboBox1.Size = new Size(192, 22);
            this.comboBox1.SelectedIndexChanged += new EventHandler(this.comboBox1_SelectedIndexChanged);
            this.button2.Click += new EventHandler(this.button2_Click);
            // calibrateTabPage
            this.calibrationTabPage.Controls.Add(this.button3);
            this.calibrationTabPage.Controls.Add(this.tabBtn_Calibration);
            this.calibrationTabPage.Location = new Point(4, 22);
            this.calibrationTabPage.Size = new Size(312, 239);
            this.calibrationTabPage.Text = "Calibration";
            this.button3.Click += new EventHandler(this.button3_Click);
            this.tabBtn_Calibration.Click += new EventHandler(this.tabBtn_Calibration_Click);

            // 
            // Form1
            // 
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.ClientSize = new System.Drawing.Size(480, 304);
            this.Controls.Add(this.tabControl1);
            this.Location = new Point(0, -25);
            this.Text = "NorsaNex Application";
            this.WindowState = FormWindowState.Maximized;

            this.Closed += new System.EventHandler(Form1_Closed);
        }


        /// <summary>
        /// Exits without showing anything when another instance holds the mutex.
        /// </summary>
        static void Main()
        {
            if (!IsInstanceRunning())
            {
                Application.Run(new Form1());
            }
        }



        /// <summary>
        /// Writes the battery suspend timeout as the DWORD value BattSuspend, then sets the named
        /// event so the power manager reloads its timeouts. It always returns 0, so registry and
        /// event results are not passed on.
        /// </summary>
        private int setBatteryTimeOut(int sec)
        {
            UIntPtr hKey = UIntPtr.Zero;
            Utilities.RegOpenKeyEx(Utilities.HKLM, "\\SYSTEM\\CurrentControlSet\\Control\\Power\\Timeouts",
                            0, Utilities.KeyAccess.None, ref hKey);
            Utilities.RegSetValueEx2(hKey, "BattSuspend", 0, Utilities.KeyType.Dword, ref sec, 4);
            Utilities.RegCloseKey(hKey);

            IntPtr eventHandle = Utilities.CreateEvent( IntPtr.Zero, false, false, "PowerManager/ReloadActivityTimeouts" );
            Utilities.SetEvent( eventHandle );
            Utilities.CloseHandle( eventHandle );

            return 0;
        }
        /// <summary>
        /// Reads the battery idle timeout through SystemParametersInfo into a local variable,
        /// copies it to sec and returns the call's result.
        /// </summary>
        private int getBatteryTimeOut(ref uint sec)
        {
            uint _sec = 0;
            int rtn = SystemParametersInfo(SPI_GETBATTERYIDLETIMEOUT, 0, ref _sec, 0);
            sec = _sec;
            return rtn;
        }

        /// <summary>
        /// Same steps as setBatteryTimeOut, but writes the ACSuspend value, which is used on
        /// external power.
        /// </summary>
        private int setACTimeOut(int sec)
        {
            UIntPtr hKey = UIntPtr.Zero;
            Utilities.RegOpenKeyEx(Utilities.HKLM, "\\SYSTEM\\CurrentControlSet\\Control\\Power\\Timeouts",
                            0, Utilities.KeyAccess.None, ref hKey);
            Utilities.RegSetValueEx2(hKey, "ACSuspend", 0, Utilities.KeyType.Dword, ref sec, 4);
            Utilities.RegCloseKey(hKey);

            IntPtr eventHandle = Utilities.CreateEvent(IntPtr.Zero, false, false, "PowerManager/ReloadActivityTimeouts");
            Utilities.SetEvent(eventHandle);
            Utilities.CloseHandle(eventHandle);

            return 0;
        }
        /// <summary>
        /// Same as getBatteryTimeOut but for external power; if the call leaves the local
        /// unchanged, sec receives its starting value of 1.
        /// </summary>
        private int getACTimeOut(ref uint sec)
        {
            uint _sec = 1;
            int rtn = SystemParametersInfo(SPI_GETEXTERNALIDLETIMEOUT, 0, ref _sec, 0);
            sec = _sec;
            return rtn;
        }


        [DllImport("coredll.dll")]
        private extern static int SystemParametersInfo(uint uiAction, uint uiParam, ref uint pvParam, uint fWinIni);
        private static int METHOD_BUFFERED = 0;
        private static int FILE_ANY_ACCESS = (0);
        private static int FILE_DEVICE_HAL = 0x00000101;
        /// <summary>
        /// Evaluates to (0x101 &lt;&lt; 16) | (0xFA7 &lt;&lt; 2), which is 0x01010000 | 0x3E9C =
        /// 0x01013E9C, since the access and method bits are 0.
        /// </summary>
        private static int IOCTL_HAL_BL_CONTROL =
           ((FILE_DEVICE_HAL) << 16) | ((FILE_ANY_ACCESS) << 14)
           | ((0xFA7) << 2) | (METHOD_BUFFERED);

        private ImageTabPage backlightTabPage;
        private ImageTabPage powerMgntTabPage;
        private ImageTabPage calibrationTabPage;

        private CustomImageButton button1;
        private CustomImageButton button2;
        private CustomImageButton button3;
        private ComboBox comboBox1;
        private ComboBox comboBox2;
        private CustomImageButton button4;
        private CustomImageButton button6;
        private CustomImageButton tabBtn_Calibration;
        public FSEngine fse;
        private System.ComponentModel.Container components;
        private System.Windows.Forms.TabControl tabControl1;

        private System.Windows.Forms.Label tabBL;
        private CustomImageButton tabButton_down;
        private CustomImageButton tabButton_up;

        /// <summary>
        /// Last backlight level sent to or read from the HAL. The plus and minus buttons move it
        /// one step at a time, and only within 1 to 8.
        /// </summary>
        private int brightness;

        private void Form1_Load(object sender, System.EventArgs e)
        {
        }

        private void tabButton_up_Click(object sender, System.EventArgs e)
        {
            byte[] brr = new byte[0];
            int rtn = 0;

            // At 8 nothing is sent, but the label is still refreshed. Example: a press at 7 makes
            // it 8, and the new level is passed as the input-size argument.
            if (this.brightness < 8)
            {
                this.brightness++;
                KernelIoControl(IOCTL_HAL_BL_CONTROL, IntPtr.Zero, this.brightness, brr, 0, ref rtn);
            }
            this.tabBL.Text = String.Format("  {0:X}", this.brightness);
        }

        private void tabButton_down_Click(object sender, System.EventArgs e)
        {
            byte[] brr = new byte[0];
            int rtn = 0;

            // Example: a press at 2 sends 1; further presses send nothing and leave the label at
            // 1.
            if (this.brightness > 1)
            {
                this.brightness--;
                KernelIoControl(IOCTL_HAL_BL_CONTROL, IntPtr.Zero, this.brightness, brr, 0, ref rtn);
            }
            this.tabBL.Text = String.Format("  {0:X}", this.brightness);
        }

        private void tabBtn_Calibration_Click(object sender, System.EventArgs e)
        {
            // Starts the system touch calibration routine through coredll; its result is ignored.
            TouchCalibrate();
        }

        private void button1_Click(object sender, System.EventArgs e)
        {
            // Closing raises Closed, whose handler leaves full-screen mode.
            this.Close();
        }
        /// <summary>
        /// Back and next buttons: button2 on the suspend page goes back to page 0, and button3 on
        /// the calibration page goes back to page 1. button6 on the backlight page goes forward to
        /// page 1, and button4 on the suspend page goes forward to page 2.
        /// </summary>
        private void button2_Click( object sender, EventArgs e )
        {
            this.tabControl1.SelectedIndex = 0;
        }
        private void button3_Click(object sender, EventArgs e)
        {
            this.tabControl1.SelectedIndex = 1;
        }
        private void button6_Click(object sender, EventArgs e)
        {
            this.tabControl1.SelectedIndex = 1;
        }
        private void button4_Click(object sender, EventArgs e)
        {
            this.tabControl1.SelectedIndex = 2;
        }

        /// <summary>
        /// Sets the battery timeout from the upper list, at y 60. Indexes 0 to 6 give 60 to 1800
        /// seconds; for example, index 5 gives 600. Index 7, Never, gives int.MaxValue. Any other
        /// index, such as -1 when nothing is selected, writes 0.
        /// </summary>
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            int timeOutSec = 0;
            int selIndex = ((ComboBox)sender).SelectedIndex;
            switch (selIndex)
            {
                case (0):
                    timeOutSec = 60;
                    break;
                case (1):
                    timeOutSec = 120;
                    break;
                case (2):
                    timeOutSec = 180;
                    break;
                case (3):
                    timeOutSec = 240;
                    break;
                case (4):
                    timeOutSec = 300;
                    break;
                case (5):
                    timeOutSec = 600;
                    break;
                case (6):
                    timeOutSec = 1800;
                    break;
                case (7):
                    timeOutSec = int.MaxValue;
                    break;
                default:
                    break;
            }
            setBatteryTimeOut(timeOutSec);
        }
        /// <summary>
        /// Same index-to-seconds mapping as comboBox1, but the result is written as the AC timeout.
        /// </summary>
        private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            int timeOutSec = 0;
            int selIndex = ((ComboBox)sender).SelectedIndex;
            switch (selIndex)
            {
                case (0):
                    timeOutSec = 60;
                    break;
                case (1):
                    timeOutSec = 120;
                    break;
                case (2):
                    timeOutSec = 180;
                    break;
                case (3):
                    timeOutSec = 240;
                    break;
                case (4):
                    timeOutSec = 300;
                    break;
                case (5):
                    timeOutSec = 600;
                    break;
                case (6):
                    timeOutSec = 1800;
                    break;
                case (7):
                    timeOutSec = int.MaxValue;
                    break;
                default:
                    break;
            }
            setACTimeOut(timeOutSec);
        }

        private void Form1_Closed(object sender, EventArgs e)
        {
            fse.DoFullScreen(false);
        }
    }

    /// <summary>
    /// Tab page that paints an embedded resource image stretched over its whole area before normal
    /// painting.
    /// </summary>
    public class ImageTabPage : TabPage
    {
        private Bitmap background;

        //コンストラクタ
        public ImageTabPage(string pageName, string imagename)
        {
            // An empty image name leaves background null, and OnPaint then draws only the default
            // page.
            if (imagename != "")
            {
                this.background = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream(imagename));
            }
            this.Text = pageName;
            this.Location = new Point(4, 23);
            this.Size = new Size(472, 245);
        }
        //保存のメモリ開放
        protected override void Dispose(bool disposing)
        {
            // The bitmap is released after the base page, whether or not disposing is true.
            base.Dispose(disposing);
            if (background != null)
                background.Dispose();
        }

        //描画処理
        protected override void OnPaint(PaintEventArgs pe)
        {
            //Graphicsオブジェクトを取得
            Graphics g = pe.Graphics;

            //渡されたGraphicsを使って描画する
            if (background != null)
            {
                g.DrawImage(background, new Rectangle(0, 0, this.Width, this.Height),
                    new Rectangle(0, 0, background.Width, background.Height),
                    GraphicsUnit.Pixel);
            }
            // Called after the image is drawn so that Paint subscribers draw on top of the
            // background.
            base.OnPaint(pe);
        }
    }

    /// <summary>
    /// Managed mirror of the native shell-execute structure. Sequential layout keeps the fields in
    /// declared order for marshalling, with pointers and handles held as IntPtr.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class SHELLEXECUTEEX
    {
        public uint cbSize;
        public uint fMask;
        public IntPtr hwnd;
        public IntPtr lpVerb;
        public IntPtr lpFile;
        public IntPtr lpParameters;
        public IntPtr lpDirectory;
        public int nShow;
        public IntPtr hInstApp;
        public IntPtr lpIDList;
        public IntPtr lpClass;
        public IntPtr hkeyClass;
        public uint dwHotKey;
        public IntPtr hIcon;
        public IntPtr hProcess;

        public SHELLEXECUTEEX()
        {
        }
    }
}
