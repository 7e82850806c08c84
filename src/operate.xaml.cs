/*
 * Runs a WPF page for driving one bus servo and showing its live state. Button, text box,
 * mouse-wheel and slider handlers check values against fixed bounds and send write commands
 * through MainWindow. The position, speed, duty and old-speed sliders do the sending when their
 * values change, and the text boxes and wheel handlers mostly just move those sliders. A
 * background thread polls the servo for its version, temperature, voltage, position and, in one
 * mode, a distance reading. It decodes each reply with AnalyseData and passes the results to the
 * UI thread, where the gauges, status text, position range and control layout are updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.IO.Ports;
using HalfRoundGauge;
using WpfGauge;
using System.Globalization;

namespace Bus_Servo_Terminal
{
    /// <summary>
    /// operate.xaml 的交互逻辑
    /// </summary>
    public partial class operate : Page
    {
        /// <summary>
        /// Lower bound for position entry and wheel steps. The upper bound is the MAX_ANGLE field
        /// instead, since UpdateVersion switches it between 1500 and 1000.
        /// </summary>
        public const int MIN_ANGLE = 0;
        /// <summary>
        /// Upper bound for the servo ID in the wheel handler, the Enter and lost-focus checks, and
        /// the per-keystroke check. The lower bound is 0 everywhere.
        /// </summary>
        public const int MAX_ID = 253;
        /// <summary>
        /// Upper bound for servoTime. It is also the value the time slider is pinned to when a
        /// typed time reaches the limit.
        /// </summary>
        public const int MAX_TIME = 30000;
        /// <summary>
        /// Duty bounds for the duty controls, which are shown only in motor mode on a servo whose
        /// status is NEW.
        /// </summary>
        public const int MAX_DUTY = 1000;
        public const int MIN_DUTY = -1000;
        /// <summary>
        /// Speed bounds for the speed controls, which are shown only in motor mode on a NEW servo
        /// when the duty option is not checked.
        /// </summary>
        public const int MAX_SPEED = 50;
        public const int MIN_SPEED = -50;
        /// <summary>
        /// Speed bounds for the oldSpeed controls, which motorModeCheckedUpdate shows when the
        /// servo status is anything other than NEW.
        /// </summary>
        public const int MAX_OLD_SPEED = 1000;
        public const int MIN_OLD_SPEED = -1000;
        /// <summary>
        /// Tracks what the motor LED image shows: true means on. It starts true, motorControlClick
        /// toggles it, and posSliderChange forces it back to true after a move is sent while
        /// connected.
        /// </summary>
        private bool motorStaus = true;
        /// <summary>
        /// ID placed in every command this page sends and in every poll request. It is public,
        /// starts at 1, and is changed by the wheel, by Enter or lost focus in IDBox, and by any
        /// accepted keystroke.
        /// </summary>
        public uint servoID = 1;
        /// <summary>
        /// Last accepted time value. It is passed as the final argument of every
        /// SERVO_MOVE_TIME_WRITE, so changing it alone sends nothing.
        /// </summary>
        private uint servoTime = 0;
        private int duty = 0;
        /// <summary>
        /// Last accepted target position. It is kept equal to posSlider.Value by the wheel, text
        /// and slider handlers so that each step starts from the shown value.
        /// </summary>
        private int servoPos = 0;
        private int servoSpeed = 0;
        /// <summary>
        /// Last accepted speed for servos whose status is not NEW. It is sent through the
        /// single-argument makeAndSendCmd form, not makeAndSend3_2Cmd.
        /// </summary>
        private int oldServoSpeed = 0;
        /// <summary>
        /// Set before timeSlider is moved in code to 30000, so timeSliderChange skips exactly that
        /// change, and cleared after it, since a slider already at 30000 raises none.
        /// </summary>
        private bool timeSliderNoChange = false;

        /// <summary>
        /// The poll thread writes these readings and the Update methods read them on the UI thread.
        /// Each update is waited on before the next request, so a value is shown before it can be
        /// overwritten.
        /// </summary>
        private int currentTemp = 0;
        private int currentPos = 0;
        private int currentC = 0;
        /// <summary>
        /// Signed 32-bit result of SERVO_ADC_READ_NEW. It is read only in motor mode on a NEW servo
        /// and shown by UpdateDistance.
        /// </summary>
        private int distance = 0;
        private int currentVol = 0;

        /// <summary>
        /// Captured in a field initializer, which runs on the thread that builds the page. Tasks
        /// queued to this scheduler therefore run on that UI thread, which is why the poll thread
        /// uses it for every control update.
        /// </summary>
        private readonly TaskScheduler _syncContextTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();

        /// <summary>
        /// True while motor mode is selected. The poll thread reads it to decide whether to request
        /// the distance, and UpdateVersion reads it to decide whether to redo the motor-mode
        /// layout.
        /// </summary>
        private bool motorMode = false;
        /// <summary>
        /// Current upper position bound, shared by the wheel, the Enter, lost-focus and keystroke
        /// checks, and posSlider.Maximum. It starts at 1500 and UpdateVersion lowers it to 1000 for
        /// a servo that is not NEW.
        /// </summary>
        public int MAX_ANGLE = 1500;
        /// <summary>
        /// Counts consecutive failed version polls. It is reset to 0 on success and again each time
        /// it reaches 2.
        /// </summary>
        public int count = 0;
        /// <summary>
        /// Set after two failed version polls in a row. While set, any answered read in the same
        /// cycle marks the servo OLD_NO_REBACK instead of not connected.
        /// </summary>
        private bool readVersionFail = false;
        /// <summary>
        /// Set by clickPos to suppress one send in posSliderChange, and cleared once its slider
        /// change is done.
        /// </summary>
        private bool noSendPosCmd = false;

        /// <summary>
        /// Last servo status the UI was updated for. UpdateVersion and UpdateNOConnect compare
        /// against it so they react only to changes, and because it starts at UNDEFINE the first
        /// real status always counts as a change.
        /// </summary>
        public MainWindow.SERVO_STATUS servoStatusBack = MainWindow.SERVO_STATUS.UNDEFINE;

        public operate()
        {
            // Creates the named controls. Everything below, including the thread and the wheel
            // hooks, relies on them existing.
            InitializeComponent();
            this.ShowsNavigationUI = false;
            // Started after InitializeComponent, so the controls the UI updates touch already
            // exist. As a background thread it does not keep the process alive once the window
            // closes.
            Thread statusThread = new Thread(new ThreadStart(StatusCheck));
            statusThread.IsBackground = true;
            statusThread.Start();

            // These are Preview handlers, so each sees the wheel before the TextBox does. Each
            // notch moves a value by exactly one, whatever the size of Delta.
            IDBox.PreviewMouseWheel += new MouseWheelEventHandler(ID_MouseChange);
            timeBox.PreviewMouseWheel += new MouseWheelEventHandler(time_MouseChange);
            posTBx.PreviewMouseWheel += new MouseWheelEventHandler(pos_MouseChange);
            speedBox.PreviewMouseWheel += new MouseWheelEventHandler(speed_MouseChange);
            dutyTBx.PreviewMouseWheel += new MouseWheelEventHandler(duty_MouseChange);
            // The speed controls start hidden. Only motorModeCheckedUpdate and speedModeChecked
            // reveal them, and only for a NEW servo.
            speedBox.Visibility = System.Windows.Visibility.Hidden;
            speedTB.Visibility = System.Windows.Visibility.Hidden;
            speedSlider.Visibility = System.Windows.Visibility.Hidden;

            // Any culture name containing "zh-CN" loads the Chinese dictionary. Every other
            // culture, for example "en-US" or "zh-TW", gets DefaultLanguage.
            string srtResourceName = System.Globalization.CultureInfo.CurrentCulture.Name;
            if (srtResourceName.Contains("zh-CN"))
            {
                srtResourceName = "zh-CN";
            }
            else
            {
                srtResourceName = "DefaultLanguage";
            }
            ResourceDictionary langRd = null;
            // The relative URI selects Language\zh-CN.xaml or Language\DefaultLanguage.xaml. The
            // as-cast yields null if the loaded object is not a ResourceDictionary, and then the
            // existing resources are left alone.
            langRd = Application.LoadComponent(new Uri(@"Language\" + srtResourceName + ".xaml", UriKind.Relative)) as ResourceDictionary;
            if (langRd != null)
            {
                if ((this.Resources.MergedDictionaries).Count > 0)
                {
                    // Clearing first keeps a single language dictionary merged, so TryFindResource
                    // lookups such as value_erro and real_time_status resolve from it alone.
                    // setLanguage uses the same steps later.
                    this.Resources.MergedDictionaries.Clear();
                }
                this.Resources.MergedDictionaries.Add(langRd);
            }
        }

        //点击位置
        private void clickPos(object sender, MouseButtonEventArgs e)
        {
            //e.ClickCount返回鼠标按下次数
            if (e.ClickCount > 1)
            {
                // Only a double click reaches this point. It centres the servo: 750 for a NEW
                // servo, which is half of its 0–1500 range, and 500 for any other, which is half
                // of 0–1000.
                noSendPosCmd = true;
                if (MainWindow.servoStatus == MainWindow.SERVO_STATUS.NEW)
                {
                    posSlider.Value = 750;
                    posTBx.Text = "750";
                    servoPos = 750;
                }
                else
                {
                    posSlider.Value = 500;
                    posTBx.Text = "500";
                    servoPos = 500;
                }
                // Cleared here too, since a slider already at the centre raises no change.
                noSendPosCmd = false;
                // Sent here because noSendPosCmd stopped the slider handler from sending. The move
                // uses the centred slider value and the current servoTime.
                MainWindow.makeAndSendCmd((uint)MainWindow.Servo_CMD.SERVO_MOVE_TIME_WRITE, servoID, (int)(posSlider.Value), (int)(servoTime));
            }
        }
        /// <summary>
        /// servoID is unsigned, so the != 0 test is what stops the decrement from wrapping round.
        /// At 253 an upward notch does nothing, and at 0 a downward one does nothing.
        /// </summary>
        private void ID_MouseChange(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta > 0)
            {
                if (servoID < MAX_ID)
                {
                    servoID++;
                    IDBox.Text = Convert.ToString(servoID);
                }
            }
            else
            {
                if (servoID != 0)
                {
                    servoID--;
                    IDBox.Text = Convert.ToString(servoID);
                }
            }
        }
        /// <summary>
        /// Keeps servoTime, the text and timeSlider in step. Moving the slider stores the same
        /// value again through timeSliderChange, and no command is sent.
        /// </summary>
        private void time_MouseChange(object sender, MouseWheelEventArgs e)
        {
            TextBox time = sender as TextBox;
            if (e.Delta > 0)
            {
                if (servoTime < MAX_TIME)
                {
                    servoTime++;
                    time.Text = Convert.ToString(servoTime);
                    timeSlider.Value = servoTime;
                }
            }
            else
            {
                if (servoTime != 0)
                {
                    servoTime--;
                    time.Text = Convert.ToString(servoTime);
                    timeSlider.Value = servoTime;
                }
            }
        }
        /// <summary>
        /// Steps servoPos within MIN_ANGLE..MAX_ANGLE. Assigning posSlider.Value then runs
        /// posSliderChange, which sends a move command, so every wheel notch moves the servo by one
        /// unit.
        /// </summary>
        private void pos_MouseChange(object sender, MouseWheelEventArgs e)
        {
            TextBox pos = sender as TextBox;
            if (e.Delta > 0)
            {
                if (servoPos < MAX_ANGLE)
                {
                    servoPos++;
                    pos.Text = Convert.ToString(servoPos);
                    posSlider.Value = servoPos;
                }
            }
            else
            {
                if (servoPos > MIN_ANGLE)
                {
                    servoPos--;
                    pos.Text = Convert.ToString(servoPos);
                    posSlider.Value = servoPos;
                }
            }
        }
        /// <summary>
        /// Steps servoSpeed within -50..50. Each change of speedSlider.Value goes out as a speed
        /// command through speedSliderChange.
        /// </summary>
        private void speed_MouseChange(object sender, MouseWheelEventArgs e)
        {
            TextBox speed = sender as TextBox;
            if (e.Delta > 0)
            {
                if (servoSpeed < MAX_SPEED)
                {
                    servoSpeed++;
                    speed.Text = Convert.ToString(servoSpeed);
                    speedSlider.Value = servoSpeed;
                }
            }
            else
            {
                if (servoSpeed > MIN_SPEED)
                {
                    servoSpeed--;
                    speed.Text = Convert.ToString(servoSpeed);
                    speedSlider.Value = servoSpeed;
                }
            }
        }
        /// <summary>
        /// Steps duty within -1000..1000. Each change of dutySlider.Value goes out through
        /// dutySliderChange as a duty command.
        /// </summary>
        private void duty_MouseChange(object sender, MouseWheelEventArgs e)
        {
            TextBox d = sender as TextBox;
            if (e.Delta > 0)
            {
                if (duty < MAX_DUTY)
                {
                    duty++;
                    d.Text = Convert.ToString(duty);
                    dutySlider.Value = duty;
                }
            }
            else
            {
                if (duty > MIN_DUTY)
                {
                    duty--;
                    d.Text = Convert.ToString(duty);
                    dutySlider.Value = duty;
                }
            }
        }

        /// <summary>
        /// Runs forever on the background thread. While curMode is 0, each cycle asks for the
        /// version, then reads temperature, voltage and position, and in motor mode on a NEW servo
        /// also the distance. The pauses add up to about 1.3 s per cycle: four 50 ms reply waits,
        /// two 300 ms gaps and 500 ms at the end, plus 50 ms for the distance read.
        /// </summary>
        public void StatusCheck()
        {
            while (true)
            {
                byte[] rxData = new byte[20];
                Array.Clear(rxData, 0, rxData.Length);
                // UNDEFINECMD is the no-value marker returned by AnalyseData. It lies outside every
                // 8- and 16-bit result that method can give.
                int analyseData = MainWindow.UNDEFINECMD;
                // While MainWindow is in any mode other than 0 the page does not poll. It checks
                // again every 100 ms without taking the mutex.
                if (MainWindow.curMode != 0)
                {
                    Thread.Sleep(100);
                    continue;
                }
                // Held for the whole request sequence and released only after the last read. This
                // keeps other code that takes the same mutex from slipping frames between a
                // request and its reply.
                MainWindow.mut.WaitOne();

                // The version request comes first because its answer decides the servo status. The
                // later reads only adjust that status.
                MainWindow.makeAndSendCmd((uint)MainWindow.Servo_CMD.SERVO_TAKE_HDW_VERSION, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD); //显示版本号
                // Each request gets 50 ms for the reply before ReadData; a return of READDATASUCCESS
                // is taken to mean a frame arrived.
                Thread.Sleep(50);
                // rxData[4] is the command byte of the reply. A frame that arrives but answers a
                // different command counts as a failed version poll.
                if (MainWindow.ReadData(rxData) == MainWindow.READDATASUCCESS)
                {
                    if (rxData[4] == (uint)MainWindow.Servo_CMD.SERVO_TAKE_HDW_VERSION)
                    {
                        readVersionFail = false;
                        this.count = 0;
                        MainWindow.versionID = rxData[5];
                        // StartNew on the UI scheduler followed by Wait runs UpdateVersion on the
                        // UI thread and blocks this thread until it is done. The NEW or OLD_REBACK
                        // status it sets is therefore in place before the motor-mode check at the
                        // end of the cycle.
                        Task.Factory.StartNew(()=>UpdateVersion(true),new System.Threading.CancellationTokenSource().Token,TaskCreationOptions.None,this._syncContextTaskScheduler).Wait();
                    }
                    else
                    {
                        // One failure alone changes nothing. For example, a miss makes count 1,
                        // and a second miss in the next cycle makes it 2, which sets
                        // readVersionFail, resets count to 0 and shows the bare status text.
                        this.count ++;
                        if(this.count >=2){
                            this.count = 0;
                            readVersionFail = true;
                            Task.Factory.StartNew(()=>UpdateVersion(false),new System.Threading.CancellationTokenSource().Token,TaskCreationOptions.None,this._syncContextTaskScheduler).Wait();
                        }
                    }
                }
                else
                {
                    this.count ++;
                    if(this.count >=2){
                        this.count = 0;
                        readVersionFail = true;
                        Task.Factory.StartNew(()=>UpdateVersion(false),new System.Threading.CancellationTokenSource().Token,TaskCreationOptions.None,this._syncContextTaskScheduler).Wait();
                    }
                } // 读取温度
                // A servo that gave no version must answer a read in this cycle to stay
                // OLD_NO_REBACK; if none answers, the check after the reads marks it not connected.
                if (readVersionFail)
                {
                    MainWindow.servoStatus = MainWindow.SERVO_STATUS.NOT_CONNNECT;
                }
                // A temperature frame answers the request only if its command byte matches. Even
                // when AnalyseData then rejects it, the reply still counts as an answer for the
                // OLD_NO_REBACK rule.
                MainWindow.makeAndSendCmd((uint)MainWindow.Servo_CMD.SERVO_TEMP_READ, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
                Thread.Sleep(50);
                if (MainWindow.ReadData(rxData) == MainWindow.READDATASUCCESS)
                {
                    if (rxData[4] == (uint)MainWindow.Servo_CMD.SERVO_TEMP_READ)
                    {
                        // AnalyseData runs the checksum check. A frame with the right command but
                        // a wrong checksum returns UNDEFINECMD, so the display keeps its last
                        // reading instead of being cleared.
                        analyseData = this.AnalyseData(rxData);

                        if (analyseData != MainWindow.UNDEFINECMD)
                        {
                            currentTemp = analyseData;
                            Task.Factory.StartNew(()=>UpdateTemp(true),new System.Threading.CancellationTokenSource().Token,TaskCreationOptions.None,this._syncContextTaskScheduler).Wait();
                        }
                        if (readVersionFail)
                        {
                            MainWindow.servoStatus = MainWindow.SERVO_STATUS.OLD_NO_REBACK;
                        }
                    }
                    else
                    {
                        // No reply, or a reply to another command, blanks the temperature display
                        // through UpdateTemp(false).
                        Task.Factory.StartNew(()=>UpdateTemp(false),new System.Threading.CancellationTokenSource().Token,TaskCreationOptions.None,this._syncContextTaskScheduler).Wait();
                    }
                }
                else
                {
                    Task.Factory.StartNew(()=>UpdateTemp(false),new System.Threading.CancellationTokenSource().Token,TaskCreationOptions.None,this._syncContextTaskScheduler).Wait();
                }
                // The 300 ms gaps between reads space out the requests on the bus. The full cycle
                // is set by the sum of these sleeps.
                Thread.Sleep(300);
                MainWindow.makeAndSendCmd((uint)MainWindow.Servo_CMD.SERVO_VIN_READ, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
                Thread.Sleep(50);
                if (MainWindow.ReadData(rxData) == MainWindow.READDATASUCCESS)
                {
                    if (rxData[4] == (uint)MainWindow.Servo_CMD.SERVO_VIN_READ)
                    {
                        // Same matching and checksum rules as the temperature read. The raw
                        // voltage goes to currentVol, and UpdateVoltage divides it by 1000 for
                        // display.
                        analyseData = this.AnalyseData(rxData);

                        if (analyseData != MainWindow.UNDEFINECMD)
                        {
                            currentVol = analyseData;
                            Task.Factory.StartNew(()=>UpdateVoltage(true),new System.Threading.CancellationTokenSource().Token,TaskCreationOptions.None,this._syncContextTaskScheduler).Wait();
                        }
                        if (readVersionFail)
                        {
                            MainWindow.servoStatus = MainWindow.SERVO_STATUS.OLD_NO_REBACK;
                        }
                    }
                    else
                    {
                        Task.Factory.StartNew(()=>UpdateVoltage(false),new System.Threading.CancellationTokenSource().Token,TaskCreationOptions.None,this._syncContextTaskScheduler).Wait();
                    }
                }
                else
                {
                    Task.Factory.StartNew(()=>UpdateVoltage(false),new System.Threading.CancellationTokenSource().Token,TaskCreationOptions.None,this._syncContextTaskScheduler).Wait();
                }
                Thread.Sleep(300);
                MainWindow.makeAndSendCmd((uint)MainWindow.Servo_CMD.SERVO_POS_READ, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
                Thread.Sleep(50);
                if (MainWindow.ReadData(rxData) == MainWindow.READDATASUCCESS)
                {
                    if (rxData[4] == (uint)MainWindow.Servo_CMD.SERVO_POS_READ)
                    {
                        // Position replies are decoded as signed 16-bit values, so currentPos can
                        // be negative.
                        analyseData = this.AnalyseData(rxData);

                        if (analyseData != MainWindow.UNDEFINECMD)
                        {
                            currentPos = analyseData;
                            Task.Factory.StartNew(()=>UpdatePos(true),new System.Threading.CancellationTokenSource().Token,TaskCreationOptions.None,this._syncContextTaskScheduler).Wait();
                        }
                        if (readVersionFail)
                        {
                            MainWindow.servoStatus = MainWindow.SERVO_STATUS.OLD_NO_REBACK;
                        }
                    }
                    else
                    {
                        Task.Factory.StartNew(()=>UpdatePos(false),new System.Threading.CancellationTokenSource().Token,TaskCreationOptions.None,this._syncContextTaskScheduler).Wait();
                    }
                }
                else
                {
                    Task.Factory.StartNew(()=>UpdatePos(false),new System.Threading.CancellationTokenSource().Token,TaskCreationOptions.None,this._syncContextTaskScheduler).Wait();
                }
                // The version failed and no read above set the status to OLD_NO_REBACK, so the
                // servo is treated as not connected.
                if (readVersionFail && (MainWindow.servoStatus != MainWindow.SERVO_STATUS.OLD_NO_REBACK))
                {
                    readVersionFail = false;
                    MainWindow.servoStatus = MainWindow.SERVO_STATUS.NOT_CONNNECT;
                }
                // The distance is requested only in motor mode on a NEW servo, the only layout
                // that shows it. Because the version step ran first, servoStatus already reflects
                // this cycle's version reply.
                if (motorMode && (MainWindow.servoStatus == MainWindow.SERVO_STATUS.NEW))
                {
                    MainWindow.makeAndSendCmd((uint)MainWindow.Servo_CMD.SERVO_ADC_READ_NEW, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
                    Thread.Sleep(50);
                    if (MainWindow.ReadData(rxData) == MainWindow.READDATASUCCESS)
                    {
                        if (rxData[4] == (uint)MainWindow.Servo_CMD.SERVO_ADC_READ_NEW)
                        {
                            analyseData = this.AnalyseData(rxData);

                            if (analyseData != MainWindow.UNDEFINECMD)
                            {
                                distance = analyseData;
                                Task.Factory.StartNew(()=>UpdateDistance(true),new System.Threading.CancellationTokenSource().Token,TaskCreationOptions.None,this._syncContextTaskScheduler).Wait();
                            }
                        }
                        else
                        {
                            Task.Factory.StartNew(()=>UpdateDistance(false),new System.Threading.CancellationTokenSource().Token,TaskCreationOptions.None,this._syncContextTaskScheduler).Wait();
                        }
                    }
                    else
                    {
                        Task.Factory.StartNew(()=>UpdateDistance(false),new System.Threading.CancellationTokenSource().Token,TaskCreationOptions.None,this._syncContextTaskScheduler).Wait();
                    }
                }

                // Released only after every read of the cycle, and then the thread rests 500 ms
                // without holding it.
                MainWindow.mut.ReleaseMutex();
                Thread.Sleep(500);

            }

        }
        /// <summary>
        /// currentVol is shown in thousandths. For example, 7984 becomes 7.984 with a V appended.
        /// The gauge gets the same value, and a failed read shows empty text with the gauge at 0.
        /// ToString follows the current culture, so the decimal separator can be a comma.
        /// </summary>
        public void UpdateVoltage(bool status)
        {
            if (status)
            {
                double temp = currentVol / 1000d;
                voltageText.Text = temp.ToString() + "V";
                volGauge.Value = temp;
            }
            else
            {
                voltageText.Text = "";
                volGauge.Value = 0;
            }
        }
        public void UpdateTemp(bool status)
        {
            // The label comes from the merged language dictionary. It is empty if the key is
            // missing, since the as-cast gives null and null concatenates as empty.
            string srtcurt = this.TryFindResource("current_temperature") as string;
            if (status)
            {
                // The progress bar gets 120 minus the temperature, so 35 degrees sets it to 85. A
                // failed read sets 120 and shows the label without a number.
                tempProgress.Value = 120 - currentTemp;
                tempText.Text = srtcurt+Convert.ToString(currentTemp) + "℃";
            }
            else
            {
                tempText.Text = srtcurt;
                tempProgress.Value = 120;
            }
        }
        /// <summary>
        /// Shows the signed position on the gauge and as text. A failed read sets the gauge to 0
        /// and blanks the text.
        /// </summary>
        public void UpdatePos(bool status)
        {
            if (status)
            {
                posGauge.Value = currentPos;
                posText.Text = Convert.ToString(currentPos);
            }
            else
            {
                posText.Text = "";
                posGauge.Value = 0;
            }
        }
        //更新距离
        public void UpdateDistance(bool status)
        {
            // Only a successful read changes the display. UpdateDistance(false) leaves the last
            // shown distance in place.
            if (status)
            {
                distanceValue.Text = Convert.ToString(distance);
            }
        }
        /// <summary>
        /// Turns a reply frame into a number, or UNDEFINECMD when CheckCmdAvalid rejects the frame or
        /// the command has no decoder here. Values start at rxData[5] and are stored low byte
        /// first.
        /// </summary>
        public int AnalyseData(byte[] rxData)
        {
            if (this.CheckCmdAvalid(rxData))
            {
                int data;
                int data32;
                uint cmd = rxData[4];
                switch (cmd)
                {
                    // The temperature is one unsigned byte, 0..255.
                    case (uint)MainWindow.Servo_CMD.SERVO_TEMP_READ:
                        return rxData[5];
                    case (uint)MainWindow.Servo_CMD.SERVO_VIN_READ:
                        // The voltage is two bytes, low byte first. For example, rxData[5]=0x30
                        // (48) and rxData[6]=0x1F (31) give 31*256+48 = 7984.
                        return (rxData[6] * 256 + rxData[5]);
                    case (uint)MainWindow.Servo_CMD.SERVO_POS_READ:
                        // The position is decoded as a two's-complement 16-bit value. For example,
                        // bytes F6 FF give 0xFFF6 = 65526, and 65536-65526 = 10 negated gives -10,
                        // while bytes F4 01 give 500.
                        if (rxData[6] > 128)
                        {
                            data = 65536 - (rxData[6] * 256 + rxData[5]);
                            data = data * (-1);
                        }
                        else
                        {
                            data = (rxData[6] * 256 + rxData[5]);
                        }
                        return data;
                    case (uint)MainWindow.Servo_CMD.SERVO_ADC_READ:
                        return (rxData[6] * 256 + rxData[5]);
                    case (uint)MainWindow.Servo_CMD.SERVO_ADC_READ_NEW:  //新用法
                        // The ADC value is four bytes, low first, with the sign taken from the top
                        // byte. For example, bytes 10 27 00 00 give 0x2710 = 10000.
                        if (rxData[8] > 128)
                        {
                            data32 = (int)(4294967296 - (rxData[8] * 256 * 256 * 256 + rxData[7] * 256 * 256 + rxData[6] * 256 + rxData[5]));
                            data32 = data32 * (-1);
                        }
                        else
                        {
                            data32 = (rxData[8] * 256 * 256 * 256 + rxData[7] * 256 * 256 + rxData[6] * 256 + rxData[5]);
                        }
                        return data32;
                    default:
                        // Any other command that passed the check has no decoder here, so the
                        // callers treat the reply as having no value.
                        return MainWindow.UNDEFINECMD;
                }
            }
            else
                return MainWindow.UNDEFINECMD;
        }
        /// <summary>
        /// 检查命令行有效性函数
        /// </summary>
        public bool CheckCmdAvalid(byte[] rxData)
        {
            UInt32 calChecksum = 0;
            // A frame must open with two 0x55 bytes, have an ID below 255 in byte 2 and a length
            // below 8 in byte 3; byte 4 is the command, and byte 3 + 2 the checksum.
            if (rxData[0] == 0x55 && rxData[1] == 0x55 && rxData[2] < 255
                && rxData[3] < 8)
            {
                UInt32 cmd = rxData[4];
                switch (cmd)
                {
                    // Only replies to these read commands can pass. Any other command byte returns
                    // false before the checksum is computed.
                    case (uint)MainWindow.Servo_CMD.SERVO_MOVE_TIME_READ:
                    case (uint)MainWindow.Servo_CMD.SERVO_MOVE_TIME_WAIT_READ:
                    case (uint)MainWindow.Servo_CMD.SERVO_ID_READ:
                    case (uint)MainWindow.Servo_CMD.SERVO_POS_OFFSET_READ:
                    case (uint)MainWindow.Servo_CMD.SERVO_ANGLE_LIMIT_READ:
                    case (uint)MainWindow.Servo_CMD.SERVO_VIN_LIMIT_READ:
                    case (uint)MainWindow.Servo_CMD.SERVO_TEMP_MAX_LIMIT_READ:
                    case (uint)MainWindow.Servo_CMD.SERVO_TEMP_READ:
                    case (uint)MainWindow.Servo_CMD.SERVO_VIN_READ:
                    case (uint)MainWindow.Servo_CMD.SERVO_POS_READ:
                    case (uint)MainWindow.Servo_CMD.SERVO_OR_MOTOR_MODE_READ:
                    case (uint)MainWindow.Servo_CMD.SERVO_LOAD_OR_UNLOAD_READ:
                    case (uint)MainWindow.Servo_CMD.SERVO_LED_CTRL_READ:
                    case (uint)MainWindow.Servo_CMD.SERVO_LED_ERROR_READ:
                    case (uint)MainWindow.Servo_CMD.SERVO_TAKE_HDW_VERSION:
                    case (uint)MainWindow.Servo_CMD.SERVO_SPEED_READ:
                    case (uint)MainWindow.Servo_CMD.SERVO_ADC_READ:
                    case (uint)MainWindow.Servo_CMD.SERVO_ADC_READ_NEW:
                        // The checksum covers bytes 2 up to index length+1, which is the ID,
                        // length, command and data, and is stored at index length+2. For example,
                        // with a length of 4, if bytes 2..5 sum to 0x130, then ~0x130 masked to
                        // 0xFF is 0xCF, so byte 6 must be 0xCF.
                        for (int i = 2; i < (rxData[3] + 2); i++)
                        {
                            calChecksum += rxData[i];
                        }
                        calChecksum = ~calChecksum;
                        calChecksum = calChecksum & 0xff;
                        return calChecksum == rxData[rxData[3] + 2];
                    default:
                        return false;
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Does nothing while MainWindow reports no connection. Otherwise it flips motorStaus,
        /// sends 0 to turn the load off or 1 to turn it on, and swaps the LED image to match.
        /// </summary>
        private void motorControlClick(object sender, RoutedEventArgs e)
        {
            if (MainWindow.connectStatus == false) return;
            if (motorStaus == true)
            {
                motorStaus = false;
                MainWindow.makeAndSendCmd((uint)MainWindow.Servo_CMD.SERVO_LOAD_OR_UNLOAD_WRITE, servoID, 0, MainWindow.UNDEFINECMD);
                motorStatusLed.Source = new BitmapImage(new Uri(@"/Resources/motoroff.png", UriKind.Relative));
            }
            else
            {
                motorStaus = true;
                MainWindow.makeAndSendCmd((uint)MainWindow.Servo_CMD.SERVO_LOAD_OR_UNLOAD_WRITE, servoID, 1, MainWindow.UNDEFINECMD);
                motorStatusLed.Source = new BitmapImage(new Uri(@"/Resources/motoron.png", UriKind.Relative));
            }
        }

        private void servoModeChecked(object sender, RoutedEventArgs e)
        {
            // Sends the mode write with 0 and 0 before touching the layout, so the servo switches
            // even though the rest only changes visibility. It shows the time and position
            // controls and hides every speed, duty, old-speed and distance control.
            MainWindow.makeAndSendCmd((uint)MainWindow.Servo_CMD.SERVO_OR_MOTOR_MODE_WRITE, servoID, 0, 0);
            motorMode = false;

            // Each control is null-checked, so this handler can run before every named control has
            // been assigned.
            if (showMotorControl != null)
                showMotorControl.Visibility = System.Windows.Visibility.Visible;
            if (showDistance != null)
                showDistance.Visibility = System.Windows.Visibility.Hidden;
            if (timeTB != null)
                timeTB.Visibility = System.Windows.Visibility.Visible;
            if (timeBox != null)
                timeBox.Visibility = System.Windows.Visibility.Visible;
            if (timeSlider != null)
                timeSlider.Visibility = System.Windows.Visibility.Visible;
            if (posTB != null)
                posTB.Visibility = System.Windows.Visibility.Visible;
            if (posTBx != null)
                posTBx.Visibility = System.Windows.Visibility.Visible;
            if (posSlider != null)
                posSlider.Visibility = System.Windows.Visibility.Visible;
            if (dutyMode != null)
                dutyMode.Visibility = System.Windows.Visibility.Hidden;
            if (speedMode != null)
                speedMode.Visibility = System.Windows.Visibility.Hidden;
            if (speedBox != null)
                speedBox.Visibility = System.Windows.Visibility.Hidden;
            if (speedSlider != null)
                speedSlider.Visibility = System.Windows.Visibility.Hidden;
            if (speedTB != null)
                speedTB.Visibility = System.Windows.Visibility.Hidden;
            if (dutyTB != null)
                dutyTB.Visibility = System.Windows.Visibility.Hidden;
            if (dutyTBx != null)
                dutyTBx.Visibility = System.Windows.Visibility.Hidden;
            if (dutySlider != null)
                dutySlider.Visibility = System.Windows.Visibility.Hidden;
            if (oldSpeedTB != null)
                oldSpeedTB.Visibility = System.Windows.Visibility.Hidden;
            if (oldSpeedBox != null)
                oldSpeedBox.Visibility = System.Windows.Visibility.Hidden;
            if (oldSpeedSlider != null)
                oldSpeedSlider.Visibility = System.Windows.Visibility.Hidden;
        }
        private void motorModeChecked(object sender, RoutedEventArgs e)
        {
            // No command is sent on entering motor mode. The servo gets the mode together with a
            // value only when a speed, duty or old-speed slider changes.
            motorMode = true;
            motorModeCheckedUpdate();
        }
        private void motorModeCheckedUpdate()
        {
            // Only a NEW servo gets the duty/speed choice and the distance panel, and the dutyMode
            // option decides which of the two editors appears. Other servos get the old-speed
            // editor and the motor on/off panel. Time and position are hidden either way.
            // UpdateVersion calls this again when the status changes while in motor mode.
            if (MainWindow.servoStatus == MainWindow.SERVO_STATUS.NEW)
            {
                showMotorControl.Visibility = System.Windows.Visibility.Hidden;
                showDistance.Visibility = System.Windows.Visibility.Visible;
                dutyMode.Visibility = System.Windows.Visibility.Visible;
                speedMode.Visibility = System.Windows.Visibility.Visible;
                oldSpeedTB.Visibility = System.Windows.Visibility.Hidden;
                oldSpeedBox.Visibility = System.Windows.Visibility.Hidden;
                oldSpeedSlider.Visibility = System.Windows.Visibility.Hidden;
                if ((bool)dutyMode.IsChecked)
                {
                    dutyTB.Visibility = System.Windows.Visibility.Visible;
                    dutyTBx.Visibility = System.Windows.Visibility.Visible;
                    dutySlider.Visibility = System.Windows.Visibility.Visible;
                    speedTB.Visibility = System.Windows.Visibility.Hidden;
                    speedBox.Visibility = System.Windows.Visibility.Hidden;
                    speedSlider.Visibility = System.Windows.Visibility.Hidden;
                }
                else
                {
                    dutyTB.Visibility = System.Windows.Visibility.Hidden;
                    dutyTBx.Visibility = System.Windows.Visibility.Hidden;
                    dutySlider.Visibility = System.Windows.Visibility.Hidden;
                    speedTB.Visibility = System.Windows.Visibility.Visible;
                    speedBox.Visibility = System.Windows.Visibility.Visible;
                    speedSlider.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                oldSpeedTB.Visibility = System.Windows.Visibility.Visible;
                oldSpeedBox.Visibility = System.Windows.Visibility.Visible;
                oldSpeedSlider.Visibility = System.Windows.Visibility.Visible;
                showMotorControl.Visibility = System.Windows.Visibility.Visible;
                showDistance.Visibility = System.Windows.Visibility.Hidden;
                dutyMode.Visibility = System.Windows.Visibility.Hidden;
                speedMode.Visibility = System.Windows.Visibility.Hidden;
                dutyTB.Visibility = System.Windows.Visibility.Hidden;
                dutyTBx.Visibility = System.Windows.Visibility.Hidden;
                dutySlider.Visibility = System.Windows.Visibility.Hidden;
                speedTB.Visibility = System.Windows.Visibility.Hidden;
                speedBox.Visibility = System.Windows.Visibility.Hidden;
                speedSlider.Visibility = System.Windows.Visibility.Hidden;
            }
            timeTB.Visibility = System.Windows.Visibility.Hidden;
            timeBox.Visibility = System.Windows.Visibility.Hidden;
            timeSlider.Visibility = System.Windows.Visibility.Hidden;
            posTB.Visibility = System.Windows.Visibility.Hidden;
            posTBx.Visibility = System.Windows.Visibility.Hidden;
            posSlider.Visibility = System.Windows.Visibility.Hidden;
        }

        private void editIDKeyDown(object sender, KeyEventArgs e)
        {
            TextBox edit = sender as TextBox;
            // Non-digit keys, including Return, are marked handled, but Return is still processed
            // below because the check reads e.Key again.
            if (e.Key >= Key.D0 && e.Key <= Key.D9 || e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                e.Handled = false;
            else
                e.Handled = true;
            if (e.Key == Key.Return)
            {
                try
                {
                    // An empty, negative or too-large entry puts back the last accepted servoID.
                    // For example, with servoID 5, typing 300 and pressing Enter shows 5 again.
                    // Text that Convert cannot parse shows the value_erro message instead.
                    if (edit.Text.Length == 0 || Convert.ToInt32(edit.Text) > MAX_ID || Convert.ToInt32(edit.Text) < 0)
                    {
                        edit.Text = Convert.ToString(servoID);
                    }
                    else
                    {
                        servoID = Convert.ToUInt32(edit.Text);
                    }
                }
                catch
                {
                    MessageBox.Show(this.TryFindResource("value_erro") as string);
                }
            }
        }
        private void editIDLostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same commit rule as Enter in IDBox, applied when focus leaves so that an edit is
                // never left uncommitted.
                if (IDBox.Text.Length == 0 || Convert.ToInt32(IDBox.Text) > MAX_ID || Convert.ToInt32(IDBox.Text) < 0)
                {
                    IDBox.Text = Convert.ToString(servoID);

                }
                else
                {
                    servoID = Convert.ToUInt32(IDBox.Text);
                }
            }
            catch
            {
                MessageBox.Show(this.TryFindResource("value_erro") as string);
            }
        }
        private void editIDChange(object sender, TextChangedEventArgs e)
        {
            TextBox edit = sender as TextBox;
            TextChange[] myTextChanges = new TextChange[e.Changes.Count];
            byte[] data = new byte[edit.Text.Length];
            bool dataOk = true;
            e.Changes.CopyTo(myTextChanges, 0);
            int offset = myTextChanges[0].Offset;
            // Each byte of the text in the system default encoding must be between 48 and 57, the
            // ASCII digits. dataOk stays true only if every byte passes.
            data = System.Text.Encoding.Default.GetBytes(edit.Text);
            for (int i = 0; i < edit.Text.Length; i++)
            {
                dataOk &= (47 < Convert.ToInt32(data[i]) & Convert.ToInt32(data[i]) < 58) ? true : false;
            }
            // Only insertions are checked, and only the first change in the event. A rejected
            // insertion is cut out at its offset and the caret is put there. For example, with
            // "25" shown, typing 4 at the end makes "254", which is above 253, so the 4 is removed
            // and the caret sits at 2.
            if (myTextChanges[0].AddedLength > 0)
            {
                try
                {
                    if (!dataOk || Convert.ToInt32(edit.Text) > MAX_ID)
                    {
                        edit.Text = edit.Text.Remove(offset, myTextChanges[0].AddedLength);
                        edit.Select(offset, 0);
                    }
                    else
                    {
                        // A valid keystroke takes effect at once, so later commands use the new ID
                        // without waiting for Enter.
                        servoID = Convert.ToUInt32(edit.Text);
                    }
                }
                catch
                {
                    MessageBox.Show(this.TryFindResource("value_erro") as string);
                }
            }
        }
        private void timeKeyDown(object sender, KeyEventArgs e)
        {
            TextBox edit = sender as TextBox;
            if (e.Key >= Key.D0 && e.Key <= Key.D9 || e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                e.Handled = false;
            else
                e.Handled = true;
            if (e.Key == Key.Return)
            {
                try
                {
                    // Values in 0..MAX_TIME are accepted. Below the limit the slider follows the
                    // value directly, and at the limit timeSliderNoChange guards the slider
                    // assignment.
                    if (edit.Text.Length == 0 || Convert.ToInt32(edit.Text) > MAX_TIME || Convert.ToInt32(edit.Text) < 0)
                    {
                        edit.Text = Convert.ToString(servoTime);
                    }
                    else
                    {
                        servoTime = Convert.ToUInt32(edit.Text);
                        if (timeSlider != null)
                        {
                            if (servoTime < MAX_TIME)
                                timeSlider.Value = servoTime;
                            else
                            {
                                timeSliderNoChange = true;
                                timeSlider.Value = MAX_TIME;
                                timeSliderNoChange = false;
                            }

                        }
                    }
                }
                catch
                {
                    MessageBox.Show(this.TryFindResource("value_erro") as string);
                }
            }
        }
        private void timeLostFocus(object sender, RoutedEventArgs e)
        {
            TextBox edit = sender as TextBox;
            try
            {
                // Same rule as Enter in the time box, applied when focus leaves.
                if (edit.Text.Length == 0 || Convert.ToInt32(edit.Text) > MAX_TIME || Convert.ToInt32(edit.Text) < 0)
                {
                    edit.Text = Convert.ToString(servoTime);
                }
                else
                {
                    servoTime = Convert.ToUInt32(edit.Text);
                    if (timeSlider != null)
                    {
                        if (servoTime < MAX_TIME)
                            timeSlider.Value = servoTime;
                        else
                        {
                            timeSliderNoChange = true;
                            timeSlider.Value = MAX_TIME;
                            timeSliderNoChange = false;
                        }
                    }
                }
            }
            catch
            {
                MessageBox.Show(this.TryFindResource("value_erro") as string);
            }
        }
        /// <summary>
        /// Rejects non-digit insertions and values above 30000 in the same way as the ID box. It
        /// does not store servoTime, which happens only on Enter, on lost focus or through the
        /// slider.
        /// </summary>
        private void timeChange(object sender, TextChangedEventArgs e)
        {
            TextBox edit = sender as TextBox;
            TextChange[] myTextChanges = new TextChange[e.Changes.Count];
            byte[] data = new byte[edit.Text.Length];
            bool dataOk = true;
            e.Changes.CopyTo(myTextChanges, 0);
            int offset = myTextChanges[0].Offset;
            data = System.Text.Encoding.Default.GetBytes(edit.Text);
            for (int i = 0; i < edit.Text.Length; i++)
            {
                dataOk &= (47 < Convert.ToInt32(data[i]) & Convert.ToInt32(data[i]) < 58) ? true : false;
            }
            if (myTextChanges[0].AddedLength > 0)
            {
                try
                {
                    if (!dataOk || Convert.ToInt32(edit.Text) > MAX_TIME)
                    {
                        edit.Text = edit.Text.Remove(offset, myTextChanges[0].AddedLength);
                        edit.Select(offset, 0);

                    }
                }
                catch
                {
                    MessageBox.Show(this.TryFindResource("value_erro") as string);
                }
            }
        }
        private void posKeyDown(object sender, KeyEventArgs e)
        {
            TextBox edit = sender as TextBox;
            if (e.Key >= Key.D0 && e.Key <= Key.D9 || e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                e.Handled = false;
            else
                e.Handled = true;
            if (e.Key == Key.Return)
            {
                try
                {
                    // An accepted position that differs from the slider moves the slider, which
                    // sends the move. Setting a slider to the value it already has raises no
                    // change, so in that case the move is sent here directly.
                    if (edit.Text.Length == 0 || Convert.ToInt32(edit.Text) > MAX_ANGLE || Convert.ToInt32(edit.Text) < MIN_ANGLE)
                    {
                        edit.Text = Convert.ToString(servoPos);
                    }
                    else
                    {
                        servoPos = Convert.ToInt32(edit.Text);
                        if (posSlider != null)
                        {
                            if (posSlider.Value != servoPos)
                            {
                                posSlider.Value = servoPos;
                            }
                            else
                            {
                                MainWindow.makeAndSendCmd((uint)MainWindow.Servo_CMD.SERVO_MOVE_TIME_WRITE, servoID, (int)(posSlider.Value), (int)(servoTime));
                            }
                        }

                    }
                }
                catch
                {
                    MessageBox.Show(this.TryFindResource("value_erro") as string);
                }
            }
        }
        private void posLostFocus(object sender, RoutedEventArgs e)
        {
            TextBox edit = sender as TextBox;
            try
            {
                // Same range check as Enter, but when the slider already holds the value nothing
                // is sent on losing focus.
                if (edit.Text.Length == 0 || Convert.ToInt32(edit.Text) > MAX_ANGLE || Convert.ToInt32(edit.Text) < MIN_ANGLE)
                {
                    edit.Text = Convert.ToString(servoPos);
                }
                else
                {
                    servoPos = Convert.ToInt32(edit.Text);
                    if (posSlider != null)
                    {
                        posSlider.Value = servoPos;
                    }
                }
            }
            catch
            {
                MessageBox.Show(this.TryFindResource("value_erro") as string);
            }
        }
        /// <summary>
        /// Rejects non-digit insertions and values above the current MAX_ANGLE. It never stores
        /// servoPos itself.
        /// </summary>
        private void posChange(object sender, TextChangedEventArgs e)
        {
            TextBox edit = sender as TextBox;
            TextChange[] myTextChanges = new TextChange[e.Changes.Count];
            byte[] data = new byte[edit.Text.Length];
            bool dataOk = true;
            e.Changes.CopyTo(myTextChanges, 0);
            int offset = myTextChanges[0].Offset;
            data = System.Text.Encoding.Default.GetBytes(edit.Text);
            for (int i = 0; i < edit.Text.Length; i++)
            {
                dataOk &= (47 < Convert.ToInt32(data[i]) & Convert.ToInt32(data[i]) < 58) ? true : false;
            }
            try
            {
                if (myTextChanges[0].AddedLength > 0)
                {
                    if (!dataOk || Convert.ToInt32(edit.Text) > MAX_ANGLE)
                    {
                        edit.Text = edit.Text.Remove(offset, myTextChanges[0].AddedLength);
                        edit.Select(offset, 0);
                    }
                }
            }
            catch
            {
                MessageBox.Show(this.TryFindResource("value_erro") as string);
            }
        }
        private void speedKeyDown(object sender, KeyEventArgs e)
        {
            TextBox edit = sender as TextBox;
            if (e.Key >= Key.D0 && e.Key <= Key.D9 || e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                e.Handled = false;
            else if (e.Key == Key.OemMinus)
            {
                e.Handled = false;
            }
            else
                e.Handled = true;
            if (e.Key == Key.Return)
            {
                // A minus anywhere but first resets speed to 0, moves the slider to 0 and shows
                // "0". If the slider was not already at 0, that change sends speed 0.
                if (!checkFormat(edit.Text))
                {
                    servoSpeed = 0;
                    if (speedSlider != null)
                    {
                        speedSlider.Value = servoSpeed;
                    }
                    edit.Text = "0";
                }
                else
                {
                    try
                    {
                        if (edit.Text.Length == 0 || Convert.ToInt32(edit.Text) > MAX_SPEED || Convert.ToInt32(edit.Text) < MIN_SPEED)
                        {
                            edit.Text = Convert.ToString(servoSpeed);
                        }
                        else
                        {
                            servoSpeed = Convert.ToInt32(edit.Text);
                            if (speedSlider != null)
                            {
                                if (speedSlider.Value != servoSpeed)
                                    speedSlider.Value = servoSpeed;
                                else
                                {
                                    // The slider already holds this speed and will raise no
                                    // change, so the speed command is sent directly.
                                    MainWindow.makeAndSend3_2Cmd((uint)MainWindow.Servo_CMD.SERVO_OR_MOTOR_MODE_WRITE, servoID, 1, 1, (int)(speedSlider.Value));
                                }
                            }
                        }
                    }
                    catch
                    {
                        MessageBox.Show(this.TryFindResource("value_erro") as string);
                    }
                }
            }
        }
        private void speedLostFocus(object sender, RoutedEventArgs e)
        {
            TextBox edit = sender as TextBox;
            // Same checks as Enter, except that an equal slider value sends nothing.
            if (!checkFormat(edit.Text))
            {
                servoSpeed = 0;
                if (speedSlider != null)
                {
                    speedSlider.Value = servoSpeed;
                }
                edit.Text = "0";
            }
            else
            {
                try
                {
                    if (edit.Text.Length == 0 || Convert.ToInt32(edit.Text) > MAX_SPEED || Convert.ToInt32(edit.Text) < MIN_SPEED)
                    {
                        edit.Text = Convert.ToString(servoSpeed);
                    }
                    else
                    {
                        servoSpeed = Convert.ToInt32(edit.Text);
                        if (speedSlider != null)
                        {
                            speedSlider.Value = servoSpeed;
                        }
                    }
                }
                catch
                {
                    MessageBox.Show(this.TryFindResource("value_erro") as string);
                }
            }
        }
        private void speedChange(object sender, TextChangedEventArgs e)
        {
            TextBox edit = sender as TextBox;
            TextChange[] myTextChanges = new TextChange[e.Changes.Count];
            e.Changes.CopyTo(myTextChanges, 0);
            int offset = myTextChanges[0].Offset;

            if (myTextChanges[0].AddedLength > 0)
            {
                try
                {

                    // Only the range is checked here, and Convert does the digit check. A lone "-"
                    // or any other unparsable text throws, and the catch shows the value_erro
                    // message.
                    if (Convert.ToInt32(edit.Text) > MAX_SPEED || Convert.ToInt32(edit.Text) < MIN_SPEED)
                    {
                        edit.Text = edit.Text.Remove(offset, myTextChanges[0].AddedLength);
                        edit.Select(offset, 0);

                    }

                }
                catch
                {
                    MessageBox.Show(this.TryFindResource("value_erro") as string);
                }
            }
        }
        /// <summary>
        /// Passes if code 45, the minus sign, appears only at index 0. For example, "-12" and ""
        /// pass, while "1-2" and "--5" fail. Digits are not checked here.
        /// </summary>
        private bool checkFormat(string str)
        {
            for (int i = 0; i < str.Length; i++)
            {
                if (Convert.ToInt32(str[i]) == 45)
                {
                    if (i != 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        //设置语言显示
        public void setLanguage(bool chineseLan)
        {
            // Same dictionary swap as in the constructor, but the caller picks the language
            // instead of the current culture.
            ResourceDictionary langRd = null;
            string srtResourceName = "";
            if (chineseLan)
            {
                srtResourceName = "zh-CN";
            }
            else
            {
                srtResourceName = "DefaultLanguage";
            }
            langRd = Application.LoadComponent(new Uri(@"Language\" + srtResourceName + ".xaml", UriKind.Relative)) as ResourceDictionary;
            if (langRd != null)
            {
                if ((this.Resources.MergedDictionaries).Count > 0)
                {
                    this.Resources.MergedDictionaries.Clear();
                }
                this.Resources.MergedDictionaries.Add(langRd);
            }


        }
        //更新无连接
        public void UpdateNOConnect()
        {
            // Acts only when the status differs from the last one handled. It then records the new
            // status and, for NOT_CONNNECT, shows the status label without a version.
            if (MainWindow.servoStatus == servoStatusBack)
                return;  
            servoStatusBack = MainWindow.servoStatus;
            string srtcurstatus = this.TryFindResource("real_time_status") as string;
            if (MainWindow.servoStatus == MainWindow.SERVO_STATUS.NOT_CONNNECT)
            {
                currentSTB.Text = srtcurstatus;
            }
        }
        //显示版本号
        public void UpdateVersion(bool status)
        {
            // On success it shows the label with "(version:N)", or the label alone when the
            // version is 0. It then sets NEW when versionID is at least newVersionID and
            // OLD_REBACK otherwise.
            string srtcurstatus = this.TryFindResource("real_time_status") as string;
            if (status)
            {
                if (MainWindow.versionID != 0)
                {
                    srtcurstatus += "(version:";
                    srtcurstatus += MainWindow.versionID.ToString();
                    srtcurstatus += ")";
                    currentSTB.Text = srtcurstatus;
                }
                else
                {
                    currentSTB.Text = srtcurstatus;
                }
                if (MainWindow.versionID >= MainWindow.newVersionID)
                {
                    MainWindow.servoStatus = MainWindow.SERVO_STATUS.NEW;
                }
                else
                {
                    MainWindow.servoStatus = MainWindow.SERVO_STATUS.OLD_REBACK;
                }
                // Only a change of status resizes the position range and redoes the motor layout.
                // For example, a new NEW status sets MAX_ANGLE and posSlider.Maximum to 1500, and
                // later polls with the same result change nothing.
                if (MainWindow.servoStatus == servoStatusBack)
                    return;  
                servoStatusBack = MainWindow.servoStatus;
                if (MainWindow.servoStatus == MainWindow.SERVO_STATUS.NEW)
                {
                    MAX_ANGLE = 1500;
                    posSlider.Maximum = 1500;
                }
                else
                {
                    MAX_ANGLE = 1000;
                    posSlider.Maximum = 1000;
                }
                if (motorMode)
                {
                    motorModeCheckedUpdate();
                }
            }
            else
            {
                currentSTB.Text = srtcurstatus;
            }
        }
        private void dutyKeyDown(object sender, KeyEventArgs e)
        {
            TextBox edit = sender as TextBox;
            if (e.Key >= Key.D0 && e.Key <= Key.D9 || e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                e.Handled = false;
            else if (e.Key == Key.OemMinus)
            {
                e.Handled = false;
            }
            else
                e.Handled = true;
            if (e.Key == Key.Return)
            {
                // Same entry rules as the speed box, within -1000..1000. Unlike the speed box, it
                // only moves the slider and never sends directly when the value is unchanged.
                if (!checkFormat(edit.Text))
                {
                    duty = 0;
                    if (dutySlider != null)
                    {
                        dutySlider.Value = duty;
                    }
                    edit.Text = "0";
                }
                else
                {
                    try
                    {
                        if (edit.Text.Length == 0 || Convert.ToInt32(edit.Text) > MAX_DUTY || Convert.ToInt32(edit.Text) < MIN_DUTY)
                        {
                            edit.Text = Convert.ToString(duty);
                        }
                        else
                        {
                            duty = Convert.ToInt32(edit.Text);
                            if (dutySlider != null)
                            {
                                dutySlider.Value = duty;
                            }
                        }
                    }
                    catch
                    {
                        // Here a parse failure resets duty to 0 instead of showing a message, and
                        // the slider move to 0 then sends duty 0 if the slider was elsewhere.
                        duty = 0;
                        if (dutySlider != null)
                        {
                            dutySlider.Value = duty;
                        }
                        edit.Text = "0";
                    }
                }
            }
        }
        private void dutyLostFocus(object sender, RoutedEventArgs e)
        {
            TextBox edit = sender as TextBox;
            // Same rules as Enter, but a parse failure shows the value_erro message and leaves
            // duty and the slider as they were.
            if (!checkFormat(edit.Text))
            {
                duty = 0;
                if (dutySlider != null)
                {
                    dutySlider.Value = duty;
                }
                edit.Text = "0";
            }
            else
            {
                try
                {
                    if (edit.Text.Length == 0 || Convert.ToInt32(edit.Text) > MAX_DUTY || Convert.ToInt32(edit.Text) < MIN_DUTY)
                    {
                        edit.Text = Convert.ToString(duty);
                    }
                    else
                    {
                        duty = Convert.ToInt32(edit.Text);
                        if (dutySlider != null)
                        {
                            dutySlider.Value = duty;
                        }
                    }
                }
                catch
                {
                    MessageBox.Show(this.TryFindResource("value_erro") as string);
                }
            }
        }
        private void dutyChange(object sender, TextChangedEventArgs e)
        {
            TextBox edit = sender as TextBox;
            TextChange[] myTextChanges = new TextChange[e.Changes.Count];
            e.Changes.CopyTo(myTextChanges, 0);
            int offset = myTextChanges[0].Offset;

            try
            {
                if (myTextChanges[0].AddedLength > 0)
                {

                    // Only the range is checked. Text Convert cannot parse, such as a lone "-",
                    // shows the value_erro message.
                    if (Convert.ToInt32(edit.Text) > MAX_DUTY || Convert.ToInt32(edit.Text) < MIN_DUTY)
                    {
                        edit.Text = edit.Text.Remove(offset, myTextChanges[0].AddedLength);
                        edit.Select(offset, 0);
                    }
                }

            }
            catch
            {
                MessageBox.Show(this.TryFindResource("value_erro") as string);
            }
        }
        /// <summary>
        /// Every change of the speed slider value sends a command, whether it came from dragging,
        /// the wheel, Enter, lost focus or a reset to 0. It passes 1 and 1 before the speed, where
        /// dutySliderChange passes 1 and 0.
        /// </summary>
        private void speedSliderChange(object sender, RoutedPropertyChangedEventArgs<Double> e)
        {
            servoSpeed = (int)speedSlider.Value;
            MainWindow.makeAndSend3_2Cmd((uint)MainWindow.Servo_CMD.SERVO_OR_MOTOR_MODE_WRITE, servoID, 1, 1, (int)(speedSlider.Value));
        }
        private void timeSliderChange(object sender, RoutedPropertyChangedEventArgs<Double> e)
        {
            // Skips the write-back for a slider move made by the time handlers at the limit.
            // Otherwise it copies the value into the text box and servoTime, and sends nothing.
            if (timeSliderNoChange)
            {
                timeSliderNoChange = false;
            }
            else
            {
                timeBox.Text = Convert.ToString(timeSlider.Value);
                servoTime = (uint)timeSlider.Value;
            }
        }
        private void posSliderChange(object sender, RoutedPropertyChangedEventArgs<Double> e)
        {
            if (noSendPosCmd)
            {
                noSendPosCmd = false;
            }
            else
            {
                // Outside a double-click centring, every position change is sent through
                // makeAndSendCmdThread, not makeAndSendCmd. The time argument is whatever
                // servoTime holds at that moment.
                servoPos = (int)posSlider.Value;
                MainWindow.makeAndSendCmdThread((uint)MainWindow.Servo_CMD.SERVO_MOVE_TIME_WRITE, servoID, (int)(posSlider.Value), (int)(servoTime));
                // After a move is sent while connected, the LED and motorStaus show the motor as
                // on again.
                if (MainWindow.connectStatus && !motorStaus)
                {
                    motorStaus = true;
                    motorStatusLed.Source = new BitmapImage(new Uri(@"/Resources/motoron.png", UriKind.Relative));
                }
            }

        }
        private void dutySliderChange(object sender, RoutedPropertyChangedEventArgs<Double> e)
        {
            duty = (int)dutySlider.Value;
            // Duty changes go out immediately with 1 and 0 before the value, the same command
            // speedSliderChange uses with 1 and 1.
            MainWindow.makeAndSend3_2Cmd((uint)MainWindow.Servo_CMD.SERVO_OR_MOTOR_MODE_WRITE, servoID, 1, 0, (int)(dutySlider.Value));
        }
        private void dutyModeChecked(object sender, RoutedEventArgs e)
        {
            // Null-checked in the same way as servoModeChecked. It shows the duty editor and hides
            // the speed editor.
            if (dutyTB != null)
                dutyTB.Visibility = System.Windows.Visibility.Visible;
            if (dutyTBx != null)
                dutyTBx.Visibility = System.Windows.Visibility.Visible;
            if (dutySlider != null)
                dutySlider.Visibility = System.Windows.Visibility.Visible;
            if (speedTB != null)
                speedTB.Visibility = System.Windows.Visibility.Hidden;
            if (speedBox != null)
                speedBox.Visibility = System.Windows.Visibility.Hidden;
            if (speedSlider != null)
                speedSlider.Visibility = System.Windows.Visibility.Hidden;
        }
        private void speedModeChecked(object sender, RoutedEventArgs e)
        {
            // The opposite of dutyModeChecked: it shows the speed editor and hides the duty
            // editor.
            dutyTB.Visibility = System.Windows.Visibility.Hidden;
            dutyTBx.Visibility = System.Windows.Visibility.Hidden;
            dutySlider.Visibility = System.Windows.Visibility.Hidden;
            speedTB.Visibility = System.Windows.Visibility.Visible;
            speedBox.Visibility = System.Windows.Visibility.Visible;
            speedSlider.Visibility = System.Windows.Visibility.Visible;

        }
        private void initLoaded(object sender, RoutedEventArgs e)
        {
            // Sets the navigation-bar flag again when the page loads, the same as in the
            // constructor.
            this.ShowsNavigationUI = false;
        }

        private void oldSpeedKeyDown(object sender, KeyEventArgs e)
        {
            TextBox edit = sender as TextBox;
            if (e.Key >= Key.D0 && e.Key <= Key.D9 || e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                e.Handled = false;
            else if (e.Key == Key.OemMinus)
            {
                e.Handled = false;
            }
            else
                e.Handled = true;
            if (e.Key == Key.Return)
            {
                // Same entry rules as the speed box, within -1000..1000, except that parse
                // failures are caught and ignored without a message.
                if (!checkFormat(edit.Text))
                {
                    oldServoSpeed = 0;
                    if (oldSpeedSlider != null)
                    {
                        oldSpeedSlider.Value = oldServoSpeed;
                    }
                    edit.Text = "0";
                }
                else
                {
                    try
                    {
                        if (edit.Text.Length == 0 || Convert.ToInt32(edit.Text) > MAX_OLD_SPEED || Convert.ToInt32(edit.Text) < MIN_OLD_SPEED)
                        {
                            edit.Text = Convert.ToString(oldServoSpeed);
                        }
                        else
                        {
                            oldServoSpeed = Convert.ToInt32(edit.Text);
                            if (oldSpeedSlider != null)
                            {
                                if (oldSpeedSlider.Value != oldServoSpeed)
                                    oldSpeedSlider.Value = oldServoSpeed;
                                else
                                {
                                    // The slider already holds this value and will raise no
                                    // change, so the command is sent here. It uses makeAndSendCmd
                                    // with 1 and the speed.
                                    MainWindow.makeAndSendCmd((uint)MainWindow.Servo_CMD.SERVO_OR_MOTOR_MODE_WRITE, servoID, 1, (int)(oldSpeedSlider.Value));
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
        private void oldSpeedLostFocus(object sender, RoutedEventArgs e)
        {
            TextBox edit = sender as TextBox;
            // Same rules as Enter, but nothing is sent when the slider already holds the value,
            // and parse failures are silently ignored.
            if (!checkFormat(edit.Text))
            {
                oldServoSpeed = 0;
                if (oldSpeedSlider != null)
                {
                    oldSpeedSlider.Value = oldServoSpeed;
                }
                edit.Text = "0";
            }
            else
            {
                try
                {
                    if (edit.Text.Length == 0 || Convert.ToInt32(edit.Text) > MAX_OLD_SPEED || Convert.ToInt32(edit.Text) < MIN_OLD_SPEED)
                    {
                        edit.Text = Convert.ToString(oldServoSpeed);
                    }
                    else
                    {
                        oldServoSpeed = Convert.ToInt32(edit.Text);
                        if (oldSpeedSlider != null)
                        {
                            oldSpeedSlider.Value = oldServoSpeed;
                        }
                    }
                }
                catch
                {
                }
            }
        }
        private void oldSpeedChange(object sender, TextChangedEventArgs e)
        {
            TextBox edit = sender as TextBox;
            TextChange[] myTextChanges = new TextChange[e.Changes.Count];
            e.Changes.CopyTo(myTextChanges, 0);
            int offset = myTextChanges[0].Offset;
            if (myTextChanges[0].AddedLength > 0)
            {
                try
                {

                    // Only the range is checked, and out-of-range insertions are cut out at their
                    // offset. Text that does not parse is ignored, so it stays in the box until
                    // Enter or lost focus handles it.
                    if (Convert.ToInt32(edit.Text) > MAX_OLD_SPEED || Convert.ToInt32(edit.Text) < MIN_OLD_SPEED)
                    {
                        edit.Text = edit.Text.Remove(offset, myTextChanges[0].AddedLength);
                        edit.Select(offset, 0);

                    }

                }
                catch
                {
                }
            }
        }
        private void oldSpeedSliderChange(object sender, RoutedPropertyChangedEventArgs<Double> e)
        {
            // Every change of the old-speed slider sends the speed at once through makeAndSendCmd
            // with 1 before the value.
            oldServoSpeed = (int)oldSpeedSlider.Value;
            MainWindow.makeAndSendCmd((uint)MainWindow.Servo_CMD.SERVO_OR_MOTOR_MODE_WRITE, servoID, 1, (int)(oldSpeedSlider.Value));
        }


    }

}
