/*
 * Main window of a WPF serial terminal for bus servos: it opens and closes one shared SerialPort,
 * shows the operate, argument and about pages in ShowContent, switches the language dictionary,
 * and offers static helpers that build command frames and read replies. A one-second
 * DispatcherTimer watches the last opened port. It closes the port when it disappears and reopens
 * it when it returns, unless the user closed it. Frames have the form 55 55, ID, length, command,
 * parameters, checksum. The static connectStatus and WaitClose flags gate the write and read
 * helpers, so the open and close paths set them in a fixed order around Open and Close.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.IO.Ports;
using System.Threading;
using System.Windows.Threading;
using System.Globalization;

namespace Bus_Servo_Terminal
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly TaskScheduler _syncContextTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
        /// <summary>
        /// Items of the port drop-down. timeCycle and ShowSerialCom empty it and refill it from
        /// SerialPort.GetPortNames, and it is emptied when the watched port disappears.
        /// </summary>
        ObservableCollection<string> mSerialCom = new ObservableCollection<string>();
        /// <summary>
        /// Name of the last port that opened, set only after Open returns. While it is still null,
        /// timeCycle does nothing, so auto-reconnect only targets a port that was opened at least
        /// once.
        /// </summary>
        private string comPort;

        /// <summary>
        /// Command codes. The makeAndSend helpers place the code in byte 4 of the frame, and
        /// CheckCmd uses it to decide how wide the first parameter is.
        /// </summary>
        public const uint SERVO_MOVE_TIME_WRITE = 1;
        public const uint SERVO_MOVE_TIME_READ = 2;
        public const uint SERVO_MOVE_TIME_WAIT_WRITE = 7;
        public const uint SERVO_MOVE_TIME_WAIT_READ = 8;
        public const uint SERVO_MOVE_START = 11;
        public const uint SERVO_MOVE_STOP = 12;
        public const uint SERVO_ID_WRITE = 13;
        public const uint SERVO_ID_READ = 14;
        public const uint SERVO_ANGLE_OFFSET_ADJUST = 17;
        public const uint SERVO_ANGLE_OFFSET_WRITE = 18;
        public const uint SERVO_ANGLE_OFFSET_READ = 19;
        public const uint SERVO_ANGLE_LIMIT_WRITE = 20;
        public const uint SERVO_ANGLE_LIMIT_READ = 21;
        public const uint SERVO_VIN_LIMIT_WRITE = 22;
        public const uint SERVO_VIN_LIMIT_READ = 23;
        public const uint SERVO_TEMP_MAX_LIMIT_WRITE = 24;
        public const uint SERVO_TEMP_MAX_LIMIT_READ = 25;
        public const uint SERVO_TEMP_READ = 26;
        public const uint SERVO_VIN_READ = 27;
        public const uint SERVO_POS_READ = 28;
        public const uint SERVO_OR_MOTOR_MODE_WRITE = 29;
        public const uint SERVO_OR_MOTOR_MODE_READ = 30;
        public const uint SERVO_LOAD_OR_UNLOAD_WRITE = 31;
        public const uint SERVO_LOAD_OR_UNLOAD_READ = 32;
        public const uint SERVO_LED_CTRL_WRITE = 33;
        public const uint SERVO_LED_CTRL_READ = 34;
        public const uint SERVO_LED_ERROR_WRITE = 35;
        public const uint SERVO_LED_ERROR_READ = 36;
        public const uint SERVO_VERSION_READ = 37;
        public const uint SERVO_RGB_ADJUST = 38;
        public const uint SERVO_RGB_WRITE = 39;
        public const uint SERVO_RGB_READ = 40;
        public const uint SERVO_MOVE_TIME_INC_DEC_SELF = 41;
        public const uint SERVO_ANGLE_OFFSET_ADJ_INC_DEC_SELF = 42;
        public const uint SERVO_PWMDUTY_PERCENT_MAX_LIMIT_WRITE = 43;
        public const uint SERVO_PWMDUTY_PERCENT_MAX_LIMIT_READ = 44;
        public const uint SERVO_CURRENT_MAX_LIMIT_WRITE = 45;
        public const uint SERVO_CURRENT_MAX_LIMIT_READ = 46;
        public const uint SERVO_CURRENT_READ = 47;
        public const uint SERVO_DISTANCE_READ = 48;
        
        /// <summary>
        /// Default for every optional argument of the makeAndSend helpers, meaning "not given". It
        /// lies outside the 16 bits a parameter can carry.
        /// </summary>
        public const int UNDEFINECMD = -65536;
        public const int UNDEFINEPOS = 65536;
        public const int FIRSTCMD = -65537;

        /// <summary>
        /// Results of CheckCmd: whether arg1 goes out as one byte or as two bytes, low byte first.
        /// </summary>
        public const uint SINGEBYTECMD = 0x00;
        public const uint DOUBLEBYTECMD = 0x01;

        /// <summary>
        /// Return codes of WriteData and ReadData.
        /// </summary>
        public const int READCOMERRO = -1;
        public const int READDATASUCCESS = 0;
        public const int READDATANONE = 1;

        /// <summary>
        /// Static, so one timer serves the process. Its Tick runs timeCycle on the UI thread every
        /// second, starting from the end of the constructor.
        /// </summary>
        private static DispatcherTimer readDataTimer = new DispatcherTimer();
        /// <summary>
        /// True only between a successful Open and the start of a close. WriteData, WriteDataThread
        /// and ReadData return early while it is false.
        /// </summary>
        public static bool connectStatus = false;
        /// <summary>
        /// The one port that every static helper uses. Its name and baud rate are set from the
        /// drop-downs just before each Open.
        /// </summary>
        public static System.IO.Ports.SerialPort ComPort = new System.IO.Ports.SerialPort();
        /// <summary>
        /// Set to true before each close and back to false after a successful open. ReadData also
        /// refuses to read while it is true.
        /// </summary>
        private static bool WaitClose = false;

        List<string> baudRate = new List<string>();

        /// <summary>
        /// Which language dictionary is loaded. It is taken from the culture at start-up and
        /// flipped by LanguageSet.
        /// </summary>
        public static bool ChineseLan = true;

        public enum SERVO_STATUS
        {
            NEW,
            OLD_REBACK,
            OLD_NO_REBACK,
            NOT_CONNNECT,
            UNDEFINE,
        };

        /// <summary>
        /// The command codes as the operate page names them; each has the value of the const
        /// above that sends the same command.
        /// </summary>
        public enum Servo_CMD : uint
        {
            SERVO_MOVE_TIME_WRITE = MainWindow.SERVO_MOVE_TIME_WRITE,
            SERVO_MOVE_TIME_READ = MainWindow.SERVO_MOVE_TIME_READ,
            SERVO_MOVE_TIME_WAIT_READ = MainWindow.SERVO_MOVE_TIME_WAIT_READ,
            SERVO_ID_READ = MainWindow.SERVO_ID_READ,
            SERVO_POS_OFFSET_READ = MainWindow.SERVO_ANGLE_OFFSET_READ,
            SERVO_ANGLE_LIMIT_READ = MainWindow.SERVO_ANGLE_LIMIT_READ,
            SERVO_VIN_LIMIT_READ = MainWindow.SERVO_VIN_LIMIT_READ,
            SERVO_TEMP_MAX_LIMIT_READ = MainWindow.SERVO_TEMP_MAX_LIMIT_READ,
            SERVO_TEMP_READ = MainWindow.SERVO_TEMP_READ,
            SERVO_VIN_READ = MainWindow.SERVO_VIN_READ,
            SERVO_POS_READ = MainWindow.SERVO_POS_READ,
            SERVO_OR_MOTOR_MODE_WRITE = MainWindow.SERVO_OR_MOTOR_MODE_WRITE,
            SERVO_OR_MOTOR_MODE_READ = MainWindow.SERVO_OR_MOTOR_MODE_READ,
            SERVO_LOAD_OR_UNLOAD_WRITE = MainWindow.SERVO_LOAD_OR_UNLOAD_WRITE,
            SERVO_LOAD_OR_UNLOAD_READ = MainWindow.SERVO_LOAD_OR_UNLOAD_READ,
            SERVO_LED_CTRL_READ = MainWindow.SERVO_LED_CTRL_READ,
            SERVO_LED_ERROR_READ = MainWindow.SERVO_LED_ERROR_READ,
            SERVO_TAKE_HDW_VERSION = MainWindow.SERVO_VERSION_READ,
            // No const list has a speed read and nothing sends it; 46 only keeps it apart from
            // the other reads that operate accepts.
            SERVO_SPEED_READ = 46,
            SERVO_ADC_READ = MainWindow.SERVO_CURRENT_READ,
            SERVO_ADC_READ_NEW = MainWindow.SERVO_DISTANCE_READ,
        };

        public static MainWindow.SERVO_STATUS servoStatus = SERVO_STATUS.UNDEFINE;
        public static UInt32 versionID = 0x00;
        public static UInt32 newVersionID = 0x96;

        /// <summary>
        /// The pages are built once, and the same instances go back into ShowContent on each
        /// switch, so anything they hold survives navigation.
        /// </summary>
        operate operatePage = new operate();
        ArgsSet argsetPage = new ArgsSet();
        AboutUs aboutPage = new AboutUs();

        /// <summary>
        /// Number of the page on display: 0 operate, 1 argument set, 2 about.
        /// </summary>
        public static int curMode = 0;

        public static Mutex mut = new Mutex();

        /// <summary>
        /// Set when the user closes the port with the button, so timeCycle leaves a still-present
        /// port closed. It is cleared when the port disappears, after which the port's return
        /// reopens it.
        /// </summary>
        private bool clickDisconnect = false;
        public MainWindow()
        {
            InitializeComponent();

            // The operate page shows first, which matches the initial curMode of 0.
            ShowContent.Content = operatePage;

            SerialCom.ItemsSource = mSerialCom;
            baudRate.Add("115200");
            baudRate.Add("1000000");
            BaudRate.ItemsSource = baudRate;
            // Index 0 selects 115200 baud.
            BaudRate.SelectedIndex = 0;
            // Reads and writes give up after 200 ms with an exception, which WriteData and
            // ReadData turn into READCOMERRO. The 1024-byte read buffer matches the cap that
            // ReadData enforces.
            ComPort.ReadTimeout = 200;
            ComPort.WriteTimeout = 200;
            ComPort.ReadBufferSize = 1024;
            ComPort.WriteBufferSize = 1024;

            // Any culture name containing "zh-CN" loads the Chinese dictionary, and every other
            // culture loads DefaultLanguage. The button then offers the other language.
            string cultureInfo = CultureInfo.CurrentCulture.Name;
            if(cultureInfo.Contains("zh-CN"))
            {
                cultureInfo = "zh-CN";
                LanBT.Content = "English";
                ChineseLan = true;
            }
            else
            {
                cultureInfo = "DefaultLanguage";
                LanBT.Content = "中文";
                ChineseLan = false;
            }

            ResourceDictionary langRd = null;
            // The dictionary comes from Language\<name>.xaml. Clearing the merged dictionaries
            // first keeps exactly one language loaded, so TryFindResource keys such as "open_fail"
            // resolve from it. If the cast yields null, the current dictionaries are kept.
            langRd = Application.LoadComponent(new Uri(@"Language\" + cultureInfo + ".xaml", UriKind.Relative)) as ResourceDictionary;

            if (langRd != null)
            {
                if (this.Resources.MergedDictionaries.Count > 0)
                {
                    this.Resources.MergedDictionaries.Clear();
                }
                this.Resources.MergedDictionaries.Add(langRd);
            }

            // The first tick comes one second later, and until a port has been opened its ticks
            // return at once.
            readDataTimer.Tick += new EventHandler(timeCycle);
            readDataTimer.Interval = new TimeSpan(0, 0, 0, 1);
            readDataTimer.Start();
        }

        /// <summary>
        /// Dragging with the left button anywhere on the window moves it.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
        /// <summary>
        /// 最小化
        /// </summary>
        private void Window_Minimize(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
        /// <summary>
        /// 关闭窗口
        /// </summary>
        private void Exit(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();//从代码中关闭wpf应用程序
 
            // Environment.Exit after Shutdown ends the process at once with code 0, together with
            // any writer threads from makeAndSendCmdThread that are still running.
            Environment.Exit(0);
        }
        /// <summary>
        /// Runs on the UI thread once a second and keeps the port in step with its presence.
        /// Example: COM5 was opened, then unplugged, so the else branch closes it and shows red.
        /// When COM5 is plugged back in and the user has not pressed close, the first branch
        /// relists the ports, selects COM5 and reopens it at the baud rate shown.
        /// </summary>
        public void timeCycle(object sender, EventArgs e)//1秒
        {
            if (comPort == null)
                return;

            string[] ports = SerialPort.GetPortNames();
            if (ports.Contains(comPort))
            {
                if (connectStatus || clickDisconnect)
                    return; 

                // Rebuilding the list and selecting comPort's index makes the drop-down show the
                // port being reopened. With ports COM1 and COM5 and comPort COM5, count ends as 1.
                mSerialCom.Clear();

                string[] ports1 = SerialPort.GetPortNames();
                int count = 0;
                for (int i = 0; i < ports1.Length; i++)
                {
                    mSerialCom.Add(ports1[i]);
                    if (ports1[i] == comPort)
                    {
                        count = i;
                    }
                }
                SerialCom.SelectedIndex = count;
                try
                {
                    // Opening goes through the drop-down selection and the current baud box, as
                    // OpenComm does, so a baud change made while the port was unplugged takes
                    // effect here.
                    ComPort.PortName = SerialCom.SelectedValue.ToString();
                    ComPort.BaudRate = Convert.ToInt32(BaudRate.SelectedValue);
                    ComPort.Open();
                    comPort = ComPort.PortName;
                }
                catch
                {
                    // The timer stops while the box is shown, so a port that keeps failing does
                    // not stack a new box every tick.
                    readDataTimer.Stop();
                    MessageBox.Show(TryFindResource("open_fail") as string);
                    readDataTimer.Start();
                    return;
                }
                // The flags follow the same order as in OpenComm: WaitClose is cleared, the UI
                // switches, and connectStatus is set last, so reads and writes start only after
                // the open has finished.
                WaitClose = false;

                OpenCloseBtn.Content = TryFindResource("close_com") as string;
                ConnectLed.Source = new BitmapImage(new Uri("/Resources/green.png", UriKind.Relative));
                connectStatus = true;
            }
            else
            {
                // The port has vanished, so a later reconnect is allowed again. The rest only
                // needs to act if we still think it is connected.
                clickDisconnect = false;
                if (!connectStatus)
                    return;
                try
                {
                    // connectStatus is cleared before Close so WriteData and ReadData return early
                    // instead of touching a closing port. The button and LED change first, since
                    // closing a removed adapter can throw.
                    WaitClose = true;
                    connectStatus = false;
                    WaitClose = true;
                    OpenCloseBtn.Content = TryFindResource("open_com") as string;
                    ConnectLed.Source = new BitmapImage(new Uri("/Resources/red.png", UriKind.Relative));
                    // The list is emptied because it still names the removed port.
                    mSerialCom.Clear();
                    ComPort.Close();
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Each navigation handler puts its cached page in ShowContent and records that page in
        /// curMode.
        /// </summary>
        private void Operate(object sender, RoutedEventArgs e)
        {
            ShowContent.Content = operatePage;
            curMode = 0;
        }
        private void ArgSet(object sender, RoutedEventArgs e)
        {
            ShowContent.Content = argsetPage;
            curMode = 1;
        }
        /// <summary>
        /// Flips the language and relabels the button with the language it now switches to. It then
        /// passes the new flag to all three pages and reloads the window dictionary as the
        /// constructor does.
        /// </summary>
        private void LanguageSet(object sender, RoutedEventArgs e)
        {
            ChineseLan = !ChineseLan;
            if(ChineseLan)
            {
                LanBT.Content = "English";
            }
            else
            {
                LanBT.Content = "中文";
            }
                
            if (!ChineseLan)
            {
                operatePage.setLanguage(false);
                argsetPage.setLanguage(false);
                aboutPage.setLanguage(false);
            }
            else
            {
                operatePage.setLanguage(true);
                argsetPage.setLanguage(true);
                aboutPage.setLanguage(true);
            }

            ResourceDictionary langRd = null;
            string cultureInfo;
            if(ChineseLan)
                cultureInfo = "zh-CN";
            else
                cultureInfo = "DefaultLanguage";
            
            langRd = Application.LoadComponent(new Uri(@"Language\" + cultureInfo + ".xaml", UriKind.Relative)) as ResourceDictionary;

            if (langRd != null)
            {
                if (this.Resources.MergedDictionaries.Count > 0)
                {
                    this.Resources.MergedDictionaries.Clear();
                }
                this.Resources.MergedDictionaries.Add(langRd);
            }

            // OpenCloseBtn holds a string copied from the old dictionary, not a resource
            // reference, so the text has to be fetched again after the swap.
            if (connectStatus)
            {
                OpenCloseBtn.Content = TryFindResource("close_com") as string;
            }
            else
            {
                 OpenCloseBtn.Content = TryFindResource("open_com") as string;
            }
        }

        private void AboutUs(object sender, RoutedEventArgs e)
        {
            ShowContent.Content = aboutPage;
            curMode = 2;
        }

        /// <summary>
        /// While connected, the list is left alone so the open port stays selected. Otherwise it is
        /// refilled with the ports present now.
        /// </summary>
        private void ShowSerialCom(object sender, EventArgs e)
        {
            if (connectStatus)
            {
            }
            else
            {
                mSerialCom.Clear();
                string[] ports = new string[SerialPort.GetPortNames().Length];
                ports = SerialPort.GetPortNames();
                for (int i = 0; i < ports.Length; i++)
                    mSerialCom.Add(ports[i]);
            }
        }

        /// <summary>
        /// Builds one frame and writes it on the calling thread, which can block for up to the 200
        /// ms write timeout. The length byte counts itself, the command, the parameters and the
        /// checksum, so a frame is length + 3 bytes. arg1 takes one or two bytes as CheckCmd
        /// decides, and arg2 always takes two bytes at positions 7 and 8, right after a two-byte
        /// arg1. The checksum is the low byte of the inverted sum of the ID through the last
        /// parameter.
        /// </summary>
        public static void makeAndSendCmd(UInt32 cmdType, UInt32 ID, int arg1 = UNDEFINECMD, int arg2 = UNDEFINECMD)
        {
            byte[] buffer = new byte[20];
            byte length = 3;

            buffer[0] = 0x55;
            buffer[1] = 0x55;
            buffer[2] = (byte)ID;
            buffer[4] = (byte)cmdType;
            if(arg1 != UNDEFINECMD)
            {
                if (CheckCmd(cmdType) == SINGEBYTECMD)
                {
                    length += 1;
                    buffer[5] = (byte)arg1;
                }
                else if (DOUBLEBYTECMD == CheckCmd(cmdType))
                {
                    length += 2;
                    // Two-byte values go low byte first and keep only their low 16 bits, so -1
                    // goes out as FF FF.
                    buffer[5] = (byte)(arg1 & 0xff);
                    buffer[6] = (byte)((arg1 >> 8) & 0xff);
                }
            }
            if (arg2 != UNDEFINECMD)
            {
                length += 2;
                buffer[7] = (byte)(arg2 & 0xff);
                buffer[8] = (byte)((arg2 >> 8) & 0xff);
            }
            // Example: SERVO_MOVE_TIME_WRITE for ID 1 with 500 and 1000 gives parameters F4 01 E8
            // 03 and length 7. The sum 0x1E9 has low byte E9, whose inverse 0x16 ends the 10-byte
            // frame.
            buffer[3] = length;
            // Example: SERVO_POS_READ (28) for ID 1 gives 55 55 01 03 1C. The sum 1+3+28 is 0x20,
            // its inverse is 0xDF, so the 6-byte frame ends in DF.
            UInt32 checkSum = 0;
            for (int i = 2; i < length + 2; i++)
            {
                checkSum = checkSum + buffer[i];
            }
            checkSum = ((~checkSum) & 0xff);
            buffer[length + 2] = (byte)checkSum;
            WriteData(buffer, length + 3);
        }

        /// <summary>
        /// Shared by every makeAndSendCmdThread call. Only the first lengthThread bytes belong to
        /// the latest frame, and bytes past them may still hold older parameters.
        /// </summary>
        static byte[] dataThreadSend = new byte[20];
        static int lengthThread = 0;
        /// <summary>
        /// Builds the same frame as makeAndSendCmd, but into the static dataThreadSend and
        /// lengthThread. A new thread sends a copy of them, so the bytes go out after this method
        /// has returned and a later call cannot change them first.
        /// </summary>
        public static void makeAndSendCmdThread(UInt32 cmdType, UInt32 ID, int arg1 = UNDEFINECMD, int arg2 = UNDEFINECMD)
        {
            byte length = 3;

            dataThreadSend[0] = 0x55;
            dataThreadSend[1] = 0x55;
            dataThreadSend[2] = (byte)ID;
            dataThreadSend[4] = (byte)cmdType;
            if (arg1 != UNDEFINECMD)
            {
                if (CheckCmd(cmdType) == SINGEBYTECMD)
                {
                    length += 1;
                    dataThreadSend[5] = (byte)arg1;
                }
                else if (DOUBLEBYTECMD == CheckCmd(cmdType))
                {
                    length += 2;
                    dataThreadSend[5] = (byte)(arg1 & 0xff);
                    dataThreadSend[6] = (byte)((arg1 >> 8) & 0xff);
                }
            }
            if (arg2 != UNDEFINECMD)
            {
                length += 2;
                dataThreadSend[7] = (byte)(arg2 & 0xff);
                dataThreadSend[8] = (byte)((arg2 >> 8) & 0xff);
            }
            dataThreadSend[3] = length;
            UInt32 checkSum = 0;
            for (int i = 2; i < length + 2; i++)
            {
                checkSum = checkSum + dataThreadSend[i];
            }
            checkSum = ((~checkSum) & 0xff);
            lengthThread = length + 3;
            dataThreadSend[length + 2] = (byte)checkSum;
            // Each call starts a new thread and returns without waiting. The thread gets a fresh
            // array, and the result of its write is dropped.
            Thread writeThread = new Thread(WriteDataThread);
            writeThread.Start(dataThreadSend.Take(lengthThread).ToArray());
        }

        /// <summary>
        /// Sends two single-byte parameters at bytes 5 and 6, plus an optional two-byte arg3 at
        /// bytes 7 and 8, so length is 5 or 7. An omitted arg1 or arg2 goes out as 0, because the
        /// low byte of UNDEFINECMD is 0. Example: arg1 1 and arg2 2 without arg3 give the 8-byte
        /// frame 55 55 ID 05 cmd 01 02 checksum.
        /// </summary>
        public static void makeAndSend3_2Cmd(UInt32 cmdType, UInt32 ID, int arg1 = UNDEFINECMD, int arg2 = UNDEFINECMD, int arg3 = UNDEFINECMD)
        {
            byte[] buffer = new byte[20];
            byte length = 3;

            buffer[0] = 0x55;
            buffer[1] = 0x55;
            buffer[2] = (byte)ID;
            buffer[4] = (byte)cmdType;
            length += 2;
            buffer[5] = (byte)arg1;
            buffer[6] = (byte)arg2;
            if(arg3 != UNDEFINECMD)
            {
                length += 2;
                buffer[7] = (byte)(arg3 & 0xff);
                buffer[8] = (byte)((arg3 >> 8) & 0xff);
            }          
            buffer[3] = length;
            UInt32 checkSum = 0;
            for (int i = 2; i < length + 2; i++)
            {
                checkSum = checkSum + buffer[i];
            }
            checkSum = ((~checkSum) & 0xff);
            buffer[length + 2] = (byte)checkSum;
            WriteData(buffer, length + 3);
        }
        /// <summary>
        /// Sends exactly three single-byte parameters, so length is always 6 and the frame is 9
        /// bytes. Arguments left out go out as 0, and the checksum is formed as in makeAndSendCmd.
        /// </summary>
        public static void makeAndSend3_1Cmd(UInt32 cmdType, UInt32 ID, int arg1 = UNDEFINECMD, int arg2 = UNDEFINECMD, int arg3 = UNDEFINECMD)
        {
            byte[] buffer = new byte[20];
            byte length = 3;

            buffer[0] = 0x55;
            buffer[1] = 0x55;
            buffer[2] = (byte)ID;
            buffer[4] = (byte)cmdType;
            length += 3;
            buffer[5] = (byte)arg1;
            buffer[6] = (byte)arg2;
            buffer[7] = (byte)arg3;
            buffer[3] = length;
            UInt32 checkSum = 0;
            for (int i = 2; i < length + 2; i++)
            {
                checkSum = checkSum + buffer[i];
            }
            checkSum = ((~checkSum) & 0xff);
            buffer[length + 2] = (byte)checkSum;
            WriteData(buffer, length + 3);
        }

        /// <summary>
        /// Returns DOUBLEBYTECMD for the six write commands listed here and SINGEBYTECMD for every
        /// other code, unknown ones included. SERVO_ID_WRITE, for example, sends a one-byte arg1.
        /// </summary>
        public static UInt32 CheckCmd(UInt32 cmdType)
        {
            if(
                SERVO_MOVE_TIME_WRITE == cmdType ||
                SERVO_MOVE_TIME_WAIT_WRITE == cmdType ||
                SERVO_ANGLE_LIMIT_WRITE == cmdType ||
                SERVO_VIN_LIMIT_WRITE == cmdType ||
                SERVO_OR_MOTOR_MODE_WRITE == cmdType ||
                SERVO_CURRENT_MAX_LIMIT_WRITE == cmdType)
            {
                return DOUBLEBYTECMD;
            }
            else
            {
                return SINGEBYTECMD;
            }
        }
        /// <summary>
        /// Writes count bytes of buffer synchronously. It returns READCOMERRO when the port is not
        /// marked connected or Write throws, as after the 200 ms timeout or on a removed adapter,
        /// and READDATASUCCESS otherwise.
        /// </summary>
        public static int WriteData(byte[] buffer, int count)
        {
            if (!connectStatus)
                return READCOMERRO;
            try
            {
                ComPort.Write(buffer, 0, count);
            }
            catch
            {
                return READCOMERRO;
            }
            return READDATASUCCESS;
        }
        /// <summary>
        /// Thread entry for makeAndSendCmdThread, so it takes an object and writes the whole array.
        /// No caller is left to tell, so failures are swallowed.
        /// </summary>
        public static void WriteDataThread(object frame)
        {
            if (!connectStatus)
                return;
            try
            {
                ComPort.Write((byte[])frame, 0, ((byte[])frame).Length);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Takes whatever the port holds right now without waiting. It reads every pending byte,
        /// finds the first 55 55 pair and copies from there into buffer, so buffer[0] and buffer[1]
        /// hold the header on success. The bytes read are gone from the port whatever the result,
        /// including noise before the header and a frame cut short. It returns READDATANONE when
        /// nothing is pending or no usable header is found. It returns READCOMERRO when
        /// disconnected, while closing, when over 1024 bytes are pending, or when the port throws.
        /// </summary>
        public static int ReadData(byte[] buffer)
        {
            byte[] readTemp = new byte[1024];

            if (!connectStatus || WaitClose)
                return READCOMERRO;
            try
            {
                // Cleared before any byte is read, so after a NONE or failure return past this
                // point the caller sees zeros rather than an older reply.
                Array.Clear(buffer, 0, buffer.Length);
                byte[] readBuffer = new byte[ComPort.BytesToRead];
                if (readBuffer.Length == 0)
                    return READDATANONE;

                if(readBuffer.Length > 1024)
                {
                    return READCOMERRO;
                }

                ComPort.Read(readTemp, 0, readBuffer.Length);

                int i = 0;
                for (; i < readBuffer.Length - 1; i++)
                {
                    if ((readTemp[i] == 0x55) && (readTemp[i + 1] == 0x55))
                    {
                        break;
                    }
                }

                // A header needs at least four bytes from its start. With 10 bytes pending and no
                // header, i ends at 9, which exceeds 6, so the result is NONE. Fewer than four
                // pending bytes never succeed.
                if (i > readBuffer.Length - 4)
                {
                    return READDATANONE;
                }
                int dataOffset = i;
                // Copies up to buffer.Length bytes from the header on. readTemp is new on each
                // call, so positions past the received bytes come through as zeros.
                for (int j = 0; j < (buffer.Length < readTemp.Length - dataOffset - 1 ? buffer.Length : readTemp.Length - dataOffset - 1);j++)
                {
                    buffer[j] = readTemp[i + j];
                }
            }
            catch
            {
                return READCOMERRO;
            }
            return READDATASUCCESS;
        }

        /// <summary>
        /// Handler of the open/close button. Whether it opens or closes depends on connectStatus.
        /// </summary>
        private void OpenComm(object sender, RoutedEventArgs e)//打开和关闭串口
        {
            if (connectStatus)
            {
                // Marks a user close so timeCycle does not reopen the port while it is still
                // plugged in.
                clickDisconnect = true;
                try
                {
                    // WaitClose and connectStatus change before the buffers are dropped and the
                    // port is closed, so reads and writes stop first. An exception from a removed
                    // adapter is swallowed, and the window still shows the port closed.
                    WaitClose = true;
                    OpenCloseBtn.Content = TryFindResource("open_com") as string;
                    ConnectLed.Source = new BitmapImage(new Uri("/Resources/red.png", UriKind.Relative));
                    connectStatus = false;
                    ComPort.DiscardOutBuffer();
                    ComPort.DiscardInBuffer();
                    ComPort.Close();
                }
                catch
                {

                }
            }
            else
            {
                // -1 means no port is chosen in the drop-down.
                if (SerialCom.SelectedIndex == -1)
                {
                    MessageBox.Show(TryFindResource("no_select") as string);
                }
                else
                {
                    try
                    {
                        ComPort.PortName = SerialCom.SelectedValue.ToString();
                        ComPort.BaudRate = Convert.ToInt32(BaudRate.SelectedValue);
                        ComPort.Open();
                        // Recording the name starts timeCycle's watch on this port.
                        comPort = ComPort.PortName;
                    }
                    catch
                    {
                        MessageBox.Show(TryFindResource("open_fail") as string);
                        return;
                    }
                    WaitClose = false;

                    OpenCloseBtn.Content = TryFindResource("close_com") as string;
                    ConnectLed.Source = new BitmapImage(new Uri("/Resources/green.png", UriKind.Relative));
                    // connectStatus is set last, after the UI change, so ReadData and WriteData
                    // only proceed once the open has finished.
                    connectStatus = true;
                }
            }
        }
    }
}
