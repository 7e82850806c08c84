/*
 * Edits one bus servo's settings through MainWindow's command functions and reads them back: ID,
 * offset, angle, voltage and temperature limits, LED state, warning mask, colour and maximum
 * power. Button handlers start threads that hold MainWindow.mut, send a command, sleep, then check
 * and parse the reply with CheckCmdAvalid and AnalyseData. Parsed values land in fields and reach
 * the controls through Update methods run on the UI thread by _syncContextTaskScheduler. Each
 * Update method sets a readStatus bit that readStatusTips reports and clears. Writes run beside
 * setProgressThread, which watches setStatusFlag. Slider and radio handlers also send offset and
 * colour changes at once.
 */
using System.Windows.Shell;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using System.Globalization;
using System.Threading.Tasks;
using System.Threading;

namespace Bus_Servo_Terminal
{
    /// <summary>
    /// Interaction logic for ArgsSet.xaml
    /// </summary>
    public partial class ArgsSet : Page
    {
        /// <summary>
        /// Static, so one timer is shared by every instance of this page. Each constructor adds
        /// another Tick handler to it and starts it again.
        /// </summary>
        static private DispatcherTimer readDataTimer = new DispatcherTimer();

        /// <summary>
        /// True while the "on" picture is shown. Every path that changes it keeps it paired with
        /// m_LedStatus: true with 0, false with 1.
        /// </summary>
        private bool ledStatus = true;                                   //记录总线舵机LED灯控制
        private uint servoID = 1;                                        //记录总线舵机ID
        private int m_AngleMin = 0;                                      //记录总线舵机角度范围最小值
        /// <summary>
        /// Angle limits go out together in CMD_ANGLE_LIMIT_WRITE. The default 1500 equals MAX_POS,
        /// the upper bound for newer firmware; older firmware uses 1000.
        /// </summary>
        private int m_AngelMax = 1500;                                   //记录总线舵机角度范围最大值
        /// <summary>
        /// Voltage limits are held in volts. Writes multiply them by 1000 and reads divide by 1000,
        /// so 4.5 goes out as 4500.
        /// </summary>
        private double VolMin_Temp = 4.5;                                //记录总线舵机电压范围最小值
        private double VolMax_Temp = 14;
        private int m_DevOffset = 0;                                     //记录总线舵机控制偏差
        /// <summary>
        /// The last offset accepted from a typed entry. devKeyDown falls back to it when the text
        /// cannot be converted.
        /// </summary>
        private int m_DevOffsetBack = 0;
        private int m_TempMax = 85;                                      //记录总线舵机温度
        private int m_LedStatus = 0;                                     //记录总线舵机LED灯状态
        /// <summary>
        /// Bit mask of WARN_OVERHEAT (1), WARN_VOLTAGE (2) and WARN_ANGLE (4), so 7 turns all three
        /// on. The three pairs of checkbox handlers set and clear single bits in it.
        /// </summary>
        private int m_LedWarning = 7;                                    //记录总线舵机LED报警

        /// <summary>
        /// Captured by the field initializer on the thread that constructs the page. Worker threads
        /// post UI updates to it and Wait() until each has run, so fields and readStatus are
        /// settled before the next step.
        /// </summary>
        private readonly TaskScheduler _syncContextTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
        /// <summary>
        /// Milliseconds the read threads pause after each command before calling ReadData, and
        /// again between steps.
        /// </summary>
        private int readSleep = 10;
        /// <summary>
        /// Lets SetprogressBar re-invoke itself through Dispatcher.Invoke when it is called from a
        /// worker thread.
        /// </summary>
        private delegate void SetprogressBarHandle(int vaule);           //设置进度条线程代理，实现非相同线程更新UI 
        /// <summary>
        /// 0 means idle and 1 means a write is running; setAllArgs and setSingleArgs set 1. 2 means
        /// the write ended while connected, 3 that the connection was lost. setProgressThread polls
        /// it, and setStatusFinish returns it to 0.
        /// </summary>
        private int setStatusFlag = 0;
        /// <summary>
        /// Bits set by the Update methods during a read: 0x01 ID, 0x02 offset, 0x04 angle, 0x08
        /// LED, 0x10 voltage, 0x20 warning, 0x40 temperature, 0x80 colour, 0x100 power.
        /// readStatusTips compares it with 0x7f or 0x1ff and clears it.
        /// </summary>
        private uint readStatus = 0;

        /// <summary>
        /// Set by UpdateDev so the slider change caused by a value read from the servo is not sent
        /// back to it; deviationChange clears it after skipping one change, and UpdateDev after
        /// its assignment.
        /// </summary>
        private bool noSendDev = false;
        /// <summary>
        /// Colour levels: 0..253 is a slider level, 254 is breathing and 255 is no change, as
        /// UpdateRGBValue and the radio handlers use them. Every colour command sends all three
        /// fields together.
        /// </summary>
        private uint rValue = 254; 
        private uint bValue = 254;
        private uint gValue = 254;
        /// <summary>
        /// Set by the typed-offset paths just before they move devSlider, so that deviationChange
        /// copies the value into m_DevOffsetBack.
        /// </summary>
        private bool inputDevFlag = false;
        /// <summary>
        /// The first Checked event of each breathing button only sets its flag; only later Checked
        /// events send 254.
        /// </summary>
        private bool rChangeFlag = false;
        private bool gChangeFlag = false;
        private bool bChangeFlag = false;
        /// <summary>
        /// Starts at 10000, which no version byte stored into MainWindow.versionID can equal. The
        /// first timer check, about one second after start, therefore refreshes the view.
        /// </summary>
        private uint versionBack = 10000;

        /// <summary>
        /// Offsets inside MIN_DEV..MAX_DEV are sent as one parameter. Anything outside is split
        /// into a low and a high byte and sent with makeAndSend3_2Cmd.
        /// </summary>
        private int MAX_DEV = 125;
        private int MIN_DEV = -125;
        /// <summary>
        /// Upper angle for firmware at or above newVersionID, used by updateViewByServoVersion and
        /// defaultSet.
        /// </summary>
        private int MAX_POS = 1500;

        /// <summary>
        /// Lets defaultSet move devSlider to 0 without deviationChange sending a second offset
        /// command.
        /// </summary>
        private bool forceDev0 = false;

        private uint curID = 1;
        private int targetID = 1;
        /// <summary>
        /// Maximum power setting. Write threads send it with CMD_SET_MAX_POWER_CURRENT on newer
        /// firmware, and maxPowerChange mirrors the slider into it.
        /// </summary>
        private int currentPower = 80;

        public ArgsSet()
        { 
            // Must come first, because it creates the named controls that the following lines
            // attach handlers to.
            InitializeComponent();

            //设置滚轮功能
            idBox.PreviewMouseWheel += this.ID_MouseChange;
            deviatTB.PreviewMouseWheel += this.deviat_MouseChange;

            //加载语言设置
            String LanguageString = System.Globalization.CultureInfo.CurrentCulture.Name;
            // Any culture name containing "zh-CN" selects the Chinese dictionary; every other
            // culture uses DefaultLanguage.
            if (LanguageString.Contains("zh-CN")){
                LanguageString = "zh-CN";            }
            else            {
                LanguageString = "DefaultLanguage";            }                        //判断为英文
            ResourceDictionary language = null;
            // Loaded from Language\<name>.xaml inside the application. Clearing the merged
            // dictionaries first leaves exactly one language, so every TryFindResource key
            // resolves from it.
            language = Application.LoadComponent(new Uri($@"Language\{LanguageString}.xaml", UriKind.Relative)) as ResourceDictionary;
            if (language != null)            {
                if (Resources.MergedDictionaries.Count > 0)                {
                    Resources.MergedDictionaries.Clear();                }
                Resources.MergedDictionaries.Add(language);            }

            // Preview events are used because a Button marks the plain mouse-down as handled for
            // its Click. These handlers record the press so timeCycle can repeat the step while
            // the button is held.
            devAddBtn.PreviewMouseDown += devAddBtnDown;
            devAddBtn.PreviewMouseUp += devAddBtnUp;
            devMinusBtn.PreviewMouseDown += devMinusBtnDown;
            devMinusBtn.PreviewMouseUp += devMinusBtnUp;

            readDataTimer.Tick += new EventHandler(timeCycle);
            // 35 ms per tick, so 28 ticks take about 0.98 s.
            readDataTimer.Interval = new TimeSpan(0, 0, 0, 0, 35);
            readDataTimer.Start();
        }

        private bool devAddPressed = false;
        private bool devMinusPressed = false;
        private int updateVersionCnt = 0;
        /// <summary>
        /// Runs on every 35 ms tick. Every 29th tick it compares MainWindow.versionID with
        /// versionBack and refreshes the version-dependent controls on a change. While an offset
        /// button is held, it counts 28 ticks (about one second) before repeating. After that each
        /// tick steps the offset by one, roughly 28 steps per second. Both buttons share
        /// startLongPressed and longPressedCnt.
        /// </summary>
        public void timeCycle(object sender, EventArgs e)
        {
            // The counter must exceed 28, so the check runs on the 29th tick, about 1.0 s apart.
            if (++updateVersionCnt > 28)
            {
                if (versionBack != MainWindow.versionID)
                {
                    versionBack = MainWindow.versionID;
                    updateViewByServoVersion();
                }
                updateVersionCnt = 0;
            }

            if (devAddPressed)
            {
                if (!startLongPressed) {  if (++longPressedCnt >= 28){startLongPressed = true; longPressedCnt = 0;}  }
                else
                {
                    // Reads the slider, steps it, writes it back and reads it again. The slider
                    // clamps Value to its Minimum and Maximum, and the re-read keeps m_DevOffset
                    // equal to what it accepted. Writing Value raises deviationChange, which sends
                    // the offset.
                    m_DevOffset = (int)devSlider.Value;
                    m_DevOffset++;
                    devSlider.Value = m_DevOffset;
                    m_DevOffset = (int)devSlider.Value;
                }
            }

            if (devMinusPressed)
            {
                if (!startLongPressed) { if (++longPressedCnt >= 28) {startLongPressed = true; longPressedCnt = 0; } }
                else {
                    m_DevOffset = (int)devSlider.Value;
                    m_DevOffset--;
                    devSlider.Value = m_DevOffset;
                    m_DevOffset = (int)devSlider.Value;
                }
            }
        }

        //滚轮控制ID
        private void ID_MouseChange(object sender, MouseWheelEventArgs e)
        {
            
            // Wheel up raises servoID up to 253, and wheel down lowers it to 0. Setting Text
            // raises editIDChange, which parses the same number back into servoID.
            TextBox txt = sender as TextBox;

            // Delta is positive when the wheel turns up.
            if(e.Delta > 0)
            {
                if (servoID < 253)
                {
                    servoID++;
                    txt.Text = Convert.ToString(servoID);
                }
            }else
            {
                if (servoID != 0)
                {
                    servoID--;
                    txt.Text = Convert.ToString(servoID);
                }
            }
        }

        //滚轮控制deviatTB
        private void deviat_MouseChange(object sender, MouseWheelEventArgs e)
        {

            // The wheel steps the offset by one inside MIN_DEV..MAX_DEV; at 125, wheel up changes
            // nothing. Moving devSlider raises deviationChange with inputDevFlag clear, so each
            // wheel step is sent to the servo. Setting Text also raises devChange, which checks
            // the range again.
            TextBox txt = sender as TextBox;

            if (e.Delta > 0)
            {
                if (m_DevOffset < MAX_DEV)
                {
                    m_DevOffset++;
                    txt.Text = Convert.ToString(m_DevOffset);
                    devSlider.Value = m_DevOffset;
                }
            }
            else
            {
                if (m_DevOffset > MIN_DEV)
                {
                    m_DevOffset--;
                    txt.Text = Convert.ToString(m_DevOffset);
                    devSlider.Value = m_DevOffset;
                }
            }
        }

        /// <summary>
        /// Does nothing while disconnected. Sends 1 when switching to the off image and 0 when
        /// switching to the on image; UNDEFINECMD fills the parameter slot this command does not
        /// use.
        /// </summary>
        private void LedControlClick(object sender, RoutedEventArgs e)
        {
            if (!MainWindow.connectStatus)
                return;

            if (ledStatus == true)
            {
                ledStatus = false;
                m_LedStatus = 1;
                MainWindow.makeAndSendCmd(CMD_LED_CTRL, servoID, 1, MainWindow.UNDEFINECMD);
                LedStatusLed.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"/Resources/ledoff.png", UriKind.Relative));
            }
            else
            {
                ledStatus = true;
                m_LedStatus = 0;
                MainWindow.makeAndSendCmd(CMD_LED_CTRL, servoID, 0, MainWindow.UNDEFINECMD);
                LedStatusLed.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"/Resources/ledon.png", UriKind.Relative));
            }
        }

        private void maxAngleChange(object sender, RoutedEventArgs e)
        {
            // Returns while minAngleAdjust is still null, so the handler does nothing if it fires
            // before that control exists.
            if (minAngleAdjust == null) return;

            // Keeps the maximum at least one above the minimum: with min 500, dragging max to 400
            // sets it to 501. That assignment raises this handler again, and the second call
            // passes the check.
            if (maxAngleAdjust.Value - minAngleAdjust.Value < 1) maxAngleAdjust.Value = minAngleAdjust.Value + 1;
            // Only stored here; the limit reaches the servo when a write thread runs.
            m_AngelMax = (int)maxAngleAdjust.Value;
        }

        private void minAngleChange(object sender, RoutedEventArgs e)
        {
            // Same rule from the other side: min 800 with max 700 becomes 699.
            if (maxAngleAdjust.Value - minAngleAdjust.Value < 1) minAngleAdjust.Value = maxAngleAdjust.Value - 1;
            m_AngleMin = (int)minAngleAdjust.Value;  
        }

        private void maxVoltageChange(object sender, RoutedEventArgs e)
        {
            // Keeps a 0.1 V gap: with min 6.0, dragging max to 5.5 sets it to 6.1.
            if (maxVoltage.Value - minVoltage.Value < 0.1) maxVoltage.Value = minVoltage.Value + 0.1;
            VolMax_Temp = maxVoltage.Value;
        }

        private void minVoltageChange(object sender, RoutedEventArgs e)
        {
            // Returns while maxVoltage is still null, in case this handler fires before that
            // control exists.
            if (maxVoltage == null) return;

            // Max 11 with min dragged to 12 sets the minimum to 10.9.
            if (maxVoltage.Value - minVoltage.Value < 0.1) minVoltage.Value = maxVoltage.Value - 0.1;
            VolMin_Temp = minVoltage.Value;
        }

        private void maxTempChange(object sender, RoutedEventArgs e)
        {
            // Only copies the slider; write threads send m_TempMax later.
            m_TempMax = (int)tempAdjust.Value;
        }

        private void readArgs(object sender, RoutedEventArgs e)
        {
            // readArgsThread reads neither the firmware version nor the maximum power.
            if (MainWindow.connectStatus)
                (new Thread(readArgsThread)).Start();
            else
                MessageBox.Show(TryFindResource("connect_tips") as string);
        }
        

        /// <summary>
        /// Restores defaults in two parts. WriteSysOtherValue runs on its own thread under
        /// MainWindow.mut and sends offset 0 and LED 0 to ID 1. This method sends offset 0 to the
        /// current servoID, plus breathing colour on newer firmware. The rest resets fields and
        /// controls, and many of those assignments raise change handlers that copy the same values
        /// back. Angle, voltage, temperature, warning, ID and power values are only stored; they
        /// reach a servo on the next write.
        /// </summary>
        private void defaultSet(object sender, RoutedEventArgs e)
        {
            new Thread(WriteSysOtherValue).Start();
            m_DevOffset = 0;
            MainWindow.makeAndSendCmd(CMD_SERVO_OFFSET_WRITE, servoID, m_DevOffset, MainWindow.UNDEFINECMD);

            // On newer firmware the maximum angle becomes MAX_POS (1500), otherwise 1000. This
            // matches the slider Maximum that updateViewByServoVersion sets.
            if(MainWindow.versionID >= MainWindow.newVersionID)
            {
                rValue = 254;
                gValue = 254;
                bValue = 254;
                // 254 on all three channels means breathing.
                MainWindow.makeAndSend3_1Cmd(CMD_SERVO_RGB_SET, servoID, (int)rValue, (int)gValue, (int)bValue);
                m_AngelMax = MAX_POS;
                maxAngleAdjust.Value = m_AngelMax;
            }else
            {
                m_AngelMax = 1000;
                maxAngleAdjust.Value = m_AngelMax;
            }

            // servoID is reset only after the commands above went to the previous ID. Setting
            // idBox.Text also raises editIDChange.
            servoID = 1;
            idBox.Text = "1";
            m_DevOffset = 0;
            // Must be set before devSlider.Value, so deviationChange treats this reset as already
            // sent, and cleared after it, since a slider already at 0 raises no change.
            forceDev0 = true;
            devSlider.Value = 0;
            forceDev0 = false;
            m_AngleMin = 0;
            minAngleAdjust.Value = 0;

            VolMin_Temp = 4.5;
            minVoltage.Value = 4.5;
            VolMax_Temp = 14;
            maxVoltage.Value = 14;

            m_TempMax = 85;
            tempAdjust.Value = 85;

            m_LedStatus = 0;
            ledStatus = true;
            LedStatusLed.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"/Resources/ledon.png", UriKind.Relative));

            m_LedWarning = 7;
            // Checking these raises limitTempChecked and the other two handlers, which OR their
            // bits into m_LedWarning; 7 already holds all three bits.
            limitTemp.IsChecked = true;
            limitVol.IsChecked = true;
            limitRun.IsChecked = true;

            // Checking a breathing button raises its Checked handler, which sends 254 once that
            // button's first Checked event has passed.
            rBreaCheck.IsChecked = true;
            gBreaCheck.IsChecked = true;
            bBreaCheck.IsChecked = true;

            // Raises maxPowerChange, which already sets currentPower; the next line sets it again
            // directly.
            maxCurrentPower.Value = 100;
            currentPower = 100;
        }

        //读取下位机数据线程
        public void readArgsThread()
        {
            // Reads ID, offset, angle limits, voltage limits, temperature limit, LED state,
            // warning mask and, on newer firmware, colour. It sends one command at a time with
            // readSleep pauses around each. It does not read the firmware version, so the colour
            // branch follows whatever MainWindow.versionID already holds.
            int dataTemp;

            // Holds MainWindow.mut for the whole exchange, so no other thread that takes it can
            // send between a command and its reply. A Mutex must be released by the thread that
            // took it, which happens at the end of this method.
            MainWindow.mut.WaitOne();
            // ARGS_GET_CMD_BYTES (20) bytes, the fixed reply length.
            byte[] rxBuffer = new byte[ARGS_GET_CMD_BYTES];
            Array.Clear(rxBuffer, 0, rxBuffer.Length);

            //读ID
            MainWindow.makeAndSendCmd(CMD_ID_READ, CMD_READ_ID_UNIFIED, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
            Thread.Sleep(readSleep);
            if (MainWindow.ReadData(rxBuffer) == MainWindow.READDATASUCCESS)
            {
                dataTemp = AnalyseData(rxBuffer);
                // Accepts only IDs below 254. Otherwise servoID keeps its typed value, and the
                // following commands go to that ID.
                if ((dataTemp != MainWindow.UNDEFINECMD) && (dataTemp < CMD_ID_BROADCAST))
                {
                    servoID = (uint)dataTemp;
                    // Wait() blocks until UpdateID has run on the UI thread, so bit 0x01 is set
                    // before readStatusTips looks at it.
                    Task.Factory.StartNew(() => UpdateID(), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
                }
            }
            Thread.Sleep(readSleep);

            //读offset
            MainWindow.makeAndSendCmd(CMD_SERVO_OFFSET_READ, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
            Thread.Sleep(readSleep);
            if (MainWindow.ReadData(rxBuffer) == MainWindow.READDATASUCCESS)
            {
                dataTemp = AnalyseData(rxBuffer);
                Array.Clear(rxBuffer, 0, rxBuffer.Length);
                if (dataTemp != MainWindow.UNDEFINECMD)
                {
                    m_DevOffset = dataTemp;
                    Task.Factory.StartNew(() => UpdateDev(), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
                }
            }
            Thread.Sleep(readSleep);

            //读角度范围
            MainWindow.makeAndSendCmd(CMD_ANGLE_LIMIT_READ, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
            Thread.Sleep(readSleep);
            if (MainWindow.ReadData(rxBuffer) == MainWindow.READDATASUCCESS)
            {
                dataTemp = AnalyseData(rxBuffer);
                Array.Clear(rxBuffer, 0, rxBuffer.Length);
            }
            Thread.Sleep(readSleep);

            //读电压限制
            MainWindow.makeAndSendCmd(CMD_VIN_LIMIT_READ, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
            Thread.Sleep(readSleep);
            if (MainWindow.ReadData(rxBuffer) == MainWindow.READDATASUCCESS)
            {
                dataTemp = AnalyseData(rxBuffer);
                Array.Clear(rxBuffer, 0, rxBuffer.Length);
            }
            Thread.Sleep(readSleep);

            //读最大温度限制
            MainWindow.makeAndSendCmd(CMD_TEMP_MAX_LIMIT_READ, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
            Thread.Sleep(readSleep);
            if (MainWindow.ReadData(rxBuffer) == MainWindow.READDATASUCCESS)
            {
                dataTemp = AnalyseData(rxBuffer);
                Array.Clear(rxBuffer, 0, rxBuffer.Length);
                if (dataTemp != MainWindow.UNDEFINECMD)
                {
                    m_TempMax = dataTemp;
                    Task.Factory.StartNew(() => UpdateTemp(), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
                }
            }
            Thread.Sleep(readSleep);

            //读LED开关状态
            MainWindow.makeAndSendCmd(CMD_LED_CTRL_READ, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
            Thread.Sleep(readSleep);
            if (MainWindow.ReadData(rxBuffer) == MainWindow.READDATASUCCESS)
            {
                dataTemp = AnalyseData(rxBuffer);
                Array.Clear(rxBuffer, 0, rxBuffer.Length);
                if (dataTemp != MainWindow.UNDEFINECMD)
                {
                    // 0 selects the on picture and 1 the off picture. Any other value keeps the
                    // old state, but UpdateLed still runs and sets bit 0x08.
                    if (dataTemp == 0)
                    {
                        m_LedStatus = 0;
                        ledStatus = true;
                    }
                    else if (dataTemp == 1)
                    {
                        m_LedStatus = 1;
                        ledStatus = false;
                    }
                    Task.Factory.StartNew(() => UpdateLed(), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
                }
            }
            Thread.Sleep(readSleep);

            //读LED报警
            MainWindow.makeAndSendCmd(CMD_LED_ERROR_READ, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
            Thread.Sleep(readSleep);
            if (MainWindow.ReadData(rxBuffer) == MainWindow.READDATASUCCESS)
            {
                dataTemp = AnalyseData(rxBuffer);
                Array.Clear(rxBuffer, 0, rxBuffer.Length);
                if (dataTemp != MainWindow.UNDEFINECMD)
                {
                    m_LedWarning = dataTemp;
                    // setWarning changes the checkboxes only for values below 8, but it sets bit
                    // 0x20 for any value.
                    Task.Factory.StartNew(() => setWarning(m_LedWarning), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
                }
            }

            if(MainWindow.versionID >= MainWindow.newVersionID)
            {
                //读RGB值
                MainWindow.makeAndSendCmd(CMD_RGB_READ, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
                Thread.Sleep(readSleep);
                if (MainWindow.ReadData(rxBuffer) == MainWindow.READDATASUCCESS)
                {
                    dataTemp = AnalyseData(rxBuffer);
                    Array.Clear(rxBuffer, 0, rxBuffer.Length);
                }
            }
            //弹出同步结果
            Task.Factory.StartNew(() => readStatusTips(), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
            MainWindow.mut.ReleaseMutex();
        }

        /// <summary>
        /// Runs on the UI thread. Setting idBox.Text raises editIDChange, which parses the same
        /// number back into servoID.
        /// </summary>
        private void UpdateID()
        {
            readStatus |= 0x01;
            idBox.Text = Convert.ToString(servoID);
        }
        /// <summary>
        /// Runs on the UI thread; bit 0x02 records that the offset was read.
        /// </summary>
        private void UpdateDev()
        {
            readStatus |= 0x02;
            // Marks the coming slider change as read-back, so deviationChange does not send it to
            // the servo; cleared after it, since an unchanged value raises no change.
            noSendDev = true;
            devSlider.Value = m_DevOffset;
            noSendDev = false;
        }
        /// <summary>
        /// Sets the maximum before the minimum, so a raised range is not clamped by the old
        /// maximum. On newer firmware, with old max 1000 and a reply of 1200..1400, setting the
        /// minimum first would give 999. The sliders' handlers copy the accepted values back into
        /// the fields, so a value above a slider's Maximum ends up clamped.
        /// </summary>
        private void UpdateAngle()
        {
            readStatus |= 0x04;
            maxAngleAdjust.Value = m_AngelMax;
            minAngleAdjust.Value = m_AngleMin;
        }
        /// <summary>
        /// The picture follows ledStatus, which the read thread set before posting this.
        /// </summary>
        private void UpdateLed()
        {
            readStatus |= 0x08;
            if (ledStatus) LedStatusLed.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"/Resources/ledon.png", UriKind.Relative));
            else LedStatusLed.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"/Resources/ledoff.png", UriKind.Relative));
        }
        /// <summary>
        /// Same order as UpdateAngle: maximum first, then minimum, each checked by the 0.1 V rule
        /// in its handler.
        /// </summary>
        private void UpdateVol()
        {
            readStatus |= 0x10;
            maxVoltage.Value = VolMax_Temp;
            minVoltage.Value = VolMin_Temp;
        }

        /// <summary>
        /// Values of 8 or more leave the checkboxes as they were. Each IsChecked change raises the
        /// matching Checked or UnChecked handler, which sets or clears the same bit in
        /// m_LedWarning. For example, 5 checks temperature and angle and unchecks voltage.
        /// </summary>
        private void setWarning(int data)
        {
            readStatus |= 0x20;
            if (data < 8)
            {
                if ((data & WARN_OVERHEAT) != 0)
                {
                    limitTemp.IsChecked = true;
                }
                else
                {
                    limitTemp.IsChecked = false;
                }

                if ((data & WARN_VOLTAGE) != 0)
                {
                    limitVol.IsChecked = true;
                }
                else
                {
                    limitVol.IsChecked = false;
                }

                if ((data & WARN_ANGLE) != 0)
                {
                    limitRun.IsChecked = true;
                }
                else
                {
                    limitRun.IsChecked = false;
                }
            }
        }
        /// <summary>
        /// The slider's handler copies the accepted value back into m_TempMax.
        /// </summary>
        private void UpdateTemp()
        {
            readStatus |= 0x40;
            tempAdjust.Value = m_TempMax;
        }
        /// <summary>
        /// 254 checks the breathing button and 255 the no-change button. A level of 0..253 moves
        /// the slider, which raises the ValueChanged handler when the value differs; that handler
        /// sends the colour back and clears both radio buttons.
        /// </summary>
        private void UpdateRGBValue()
        {
            readStatus |= 0x80;
            if (rValue == 254)
            {
                rBreaCheck.IsChecked = true;
            }
            else if(rValue == 255){
                rNoChangeCheck.IsChecked = true;
            }
            else
            {
                // gValue and bValue already hold the reply when this slider moves, so the triple
                // sent by its handler is the one just read.
                rSlider.Value = rValue;
                rBreaCheck.IsChecked = false;
                rNoChangeCheck.IsChecked = false;
            }

            if (gValue == 254)
            {
                gBreaCheck.IsChecked = true;
            }
            else if (gValue == 255)
            {
                gNoChangeCheck.IsChecked = true;
            }
            else
            {
                gSlider.Value = gValue;
                gBreaCheck.IsChecked = false;
                gNoChangeCheck.IsChecked = false;
            }

            if (bValue == 254)
            {
                bBreaCheck.IsChecked = true;
            }
            else if (bValue == 255)
            {
                bNoChangeCheck.IsChecked = true;
            }
            else
            {
                bSlider.Value = bValue;
                bBreaCheck.IsChecked = false;
                bNoChangeCheck.IsChecked = false;
            }
        }

        /// <summary>
        /// Setting the slider raises maxPowerChange, which stores the slider's accepted value in
        /// currentPower. That value replaces data if the slider clamped it.
        /// </summary>
        private void UpdateMaxPowerValue(int data)
        {
            readStatus |= 0x100;
            currentPower = data;
            maxCurrentPower.Value = currentPower;
        }

        /// <summary>
        /// Shows one message after a read. read_fail appears when no bit is set, and
        /// connect_success when every expected bit is set. Otherwise the message is
        /// read_fail_detail followed by the names of the missing items. Firmware below newVersionID
        /// expects bits 0x01..0x40 (0x7f); newer firmware also expects colour and power (0x1ff).
        /// </summary>
        private void readStatusTips()
        {
            String title;
            String idTips = "ID";
            title = TryFindResource("connect_success") as string;

            String debiTips;
            String angleTips;
            String ledStateTips;
            String voltageTips;
            String ledWarningTips;
            String temperatureTips;
            String RGBTips;
            String powerTips;

            String body = TryFindResource("read_fail_detail") as string;
            String readFail = TryFindResource("read_fail") as string;

            debiTips = TryFindResource("deviation") as string;
            angleTips = TryFindResource("angle_range") as string;
            ledStateTips = TryFindResource("led_status") as string;
            voltageTips = TryFindResource("voltage_status") as string;
            ledWarningTips = TryFindResource("led_warning") as string;
            temperatureTips = TryFindResource("temperature_range") as string;
            RGBTips = TryFindResource("led_color") as string;
            powerTips = TryFindResource("max_power") as string;
            // 0 means not a single Update method ran during the read.
            if (readStatus == 0)
            {
                MessageBox.Show(readFail);
            }
            else
            {
                if(MainWindow.versionID < MainWindow.newVersionID)
                {
                    if (readStatus == 0x7f)
                    {
                        readStatus = 0;
                        MessageBox.Show(title);
                    }
                    else
                    {
                        // For example, 0x7d on older firmware lacks bit 0x02, so the message ends
                        // with the deviation label and a comma.
                        if ((readStatus & 0x01) == 0)
                        {
                            body += idTips;
                            body += ",";
                        }
                        if ((readStatus & 0x02) == 0)
                        {
                            body += debiTips;
                            body += ",";
                        }
                        if ((readStatus & 0x04) == 0)
                        {
                            body += angleTips;
                            body += ",";
                        }
                        if ((readStatus & 0x08) == 0)
                        {
                            body += ledStateTips;
                            body += ",";
                        }
                        if ((readStatus & 0x10) == 0)
                        {
                            body += voltageTips;
                            body += ",";
                        }
                        if ((readStatus & 0x20) == 0)
                        {
                            body += ledWarningTips;
                            body += ",";
                        }
                        if ((readStatus & 0x40) == 0)
                        {
                            body += temperatureTips;
                        }
                        MessageBox.Show(body);
                    }
                }else
                {
                    if (readStatus == 0x1ff)
                    {
                        readStatus = 0;
                        MessageBox.Show(title);
                    }
                    else
                    {
                        if ((readStatus & 0x01) == 0)
                        {
                            body += idTips;
                            body += ",";
                        }
                        if ((readStatus & 0x02) == 0)
                        {
                            body += debiTips;
                            body += ",";
                        }
                        if ((readStatus & 0x04) == 0)
                        {
                            body += angleTips;
                            body += ",";
                        }
                        if ((readStatus & 0x08) == 0)
                        {
                            body += ledStateTips;
                            body += ",";
                        }
                        if ((readStatus & 0x10) == 0)
                        {
                            body += voltageTips;
                            body += ",";
                        }
                        if ((readStatus & 0x20) == 0)
                        {
                            body += ledWarningTips;
                            body += ",";
                        }
                        if ((readStatus & 0x40) == 0)
                        {
                            body += temperatureTips;
                        }
                        if ((readStatus & 0x80) == 0)
                        {
                            body += RGBTips;
                        }
                        if ((readStatus & 0x100) == 0)
                        {
                            body += powerTips;
                        }
                        MessageBox.Show(body);
                    }
                }

                // Cleared so the next read starts with no bits set.
                readStatus = 0;
            }
        }

        //设置下位机数据线程
        public void setSingleArgsThread()
        {
            // Writes the ID first, then reads the firmware version from that ID. It then writes
            // offset, angle, voltage, temperature and warning settings and, on newer firmware,
            // colour and power, with 50 ms pauses between most commands. Finally it sets
            // setStatusFlag from the connection state for setProgressThread.
            MainWindow.mut.WaitOne();
            byte[] readxBuffer = new byte[ARGS_GET_CMD_BYTES];
            Array.Clear(readxBuffer, 0, readxBuffer.Length);
            
            // Addressed to 254, so the attached servo takes servoID as its ID; every later command
            // in this method addresses that ID.
            MainWindow.makeAndSendCmd(CMD_ID_WRITE, CMD_READ_ID_UNIFIED, (int)servoID, MainWindow.UNDEFINECMD);
            Thread.Sleep(50);

            //在发下去src代码都固件前先获取舵机数据
            MainWindow.makeAndSendCmd(CMD_SERVO_VERSION_READ, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
            Thread.Sleep(readSleep);
            if (MainWindow.ReadData(readxBuffer) == MainWindow.READDATASUCCESS)
            {
                // Takes the version from byte [5] when byte [4] echoes the version command. The
                // stored value decides the firmware branch below.
                if (readxBuffer[4] == CMD_SERVO_VERSION_READ)
                {
                    MainWindow.versionID = readxBuffer[5];
                    // updateViewByServoVersion changes controls, so it runs on the UI thread and
                    // this thread waits for it.
                    Task.Factory.StartNew(() => updateViewByServoVersion(), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
                }
            }

            Thread.Sleep(50);

            if (m_DevOffset < MIN_DEV || m_DevOffset > MAX_DEV)
            {
                // Splits the offset into two bytes in two's complement: -300 gives low 0xD4 (212)
                // and high 0xFE (254). AnalyseData decodes that pair back to -300.
                int pars0 = m_DevOffset & 0xFF;
                int pars1 = ((m_DevOffset) >> 8) & 0xFF;
                MainWindow.makeAndSend3_2Cmd(CMD_SERVO_OFFSET_WRITE, servoID, pars0, pars1, MainWindow.UNDEFINECMD);
            }
            else
            {
                MainWindow.makeAndSendCmd(CMD_SERVO_OFFSET_WRITE, servoID, m_DevOffset, MainWindow.UNDEFINECMD);
            }
            MainWindow.makeAndSendCmd(CMD_ANGLE_LIMIT_WRITE, servoID, m_AngleMin, m_AngelMax);
            Thread.Sleep(50);
            // Volts become thousandths: 4.5 goes out as 4500 and 14 as 14000.
            MainWindow.makeAndSendCmd(CMD_VIN_LIMIT_WRITE, servoID, (int)(VolMin_Temp * 1000), (int)(VolMax_Temp * 1000));
            Thread.Sleep(50);
            MainWindow.makeAndSendCmd(CMD_TEMP_MAX_LIMIT_WRITE, servoID, m_TempMax, MainWindow.UNDEFINECMD);
            Thread.Sleep(50);
            MainWindow.makeAndSendCmd(CMD_LED_ERROR_WRITE, servoID, m_LedWarning, MainWindow.UNDEFINECMD);
            Thread.Sleep(50);

            if(MainWindow.versionID >= MainWindow.newVersionID)
            {
                MainWindow.makeAndSend3_1Cmd(CMD_SERVO_RGB_SET, servoID, (int)rValue, (int)gValue, (int)bValue);
                Thread.Sleep(50);
                // The save command goes before the set command, each followed by 50 ms.
                MainWindow.makeAndSendCmd(CMD_SAVE_MAX_POWER_CURRENT, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
                Thread.Sleep(50);
                MainWindow.makeAndSendCmd(CMD_SET_MAX_POWER_CURRENT, servoID, currentPower, MainWindow.UNDEFINECMD);
                Thread.Sleep(50);
            }

            // Checked after all commands. 2 lets setProgressThread fill the bar, and 3 makes it
            // stop where it is.
            if (MainWindow.connectStatus)
                setStatusFlag = 2;
            else
                setStatusFlag = 3;

            MainWindow.mut.ReleaseMutex();
        }

        //进度条线程
        public void setProgressThread()
        {
            // Runs beside a write thread, sleeping at least 1 ms on each of up to 301 passes. On
            // flag 2 it jumps the bar to 300 and stops, and on flag 3 it stops; otherwise it
            // pushes the count to the bar. It then shows set_complete or set_fail from
            // connectStatus at that moment, waits 2 s and hides the panel. If the loop runs out
            // first, the result is shown without waiting for the write thread.
            int i = 0;
            for (; i <= 300; i++)
            {
                if(setStatusFlag == 2)
                {
                    Task.Factory.StartNew(() => SetprogressBar(300), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
                    break;
                }
                else if(setStatusFlag == 3)
                {
                    break;
                }
                else
                {
                    // Wait() makes the UI update run before i changes, so the lambda's captured i
                    // is still the current count.
                    Task.Factory.StartNew(() => SetprogressBar(i), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
                }
                Thread.Sleep(1);
            }
            Task.Factory.StartNew(() => setStatusOver(MainWindow.connectStatus), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
            // Keeps the result text visible for 2 s before the panel is hidden.
            Thread.Sleep(2000);
            Task.Factory.StartNew(() => setStatusFinish(), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
        }
        private void setStatusOver(bool flag)
        {
            // flag is connectStatus, read when setProgressThread finished its loop.
            if (flag)
            {
                setStatus.Text = TryFindResource("set_complete") as string;
            }
            else
            {
                setStatus.Text = TryFindResource("set_fail") as string;
            }
        }
        /// <summary>
        /// Undoes what setAllArgs and setSingleArgs set before starting. It hides the panel,
        /// returns setStatusFlag to 0, restores the "setting" text, re-enables the button and
        /// empties the bar.
        /// </summary>
        private void setStatusFinish()
        {
            showSet.Visibility = Visibility.Hidden;
            setStatusFlag = 0;
            setStatus.Text = TryFindResource("setting") as string;
            setBT.IsEnabled = true;
            SetprogressBar(0);
        }

        //设置进度条线程代理，实现非相同线程更新UI
        private void SetprogressBar(int vaule)
        {
            // Calls from another thread are re-sent through Dispatcher.Invoke, which blocks the
            // caller until the UI thread has set the bar. Calls already on the UI thread set it
            // directly.
            if (this.Dispatcher.Thread != Thread.CurrentThread)
            {
                this.Dispatcher.Invoke(new SetprogressBarHandle(SetprogressBar), vaule);
                return;
            }

            setProgress.Value = vaule;
        }
        /// <summary>
        /// Under MainWindow.mut, sends offset 0 and LED value 0 to ID 1, 80 ms apart. 0 is also the
        /// value LedControlClick sends when it switches to the on picture.
        /// </summary>
        public void WriteSysOtherValue()
        {
            MainWindow.mut.WaitOne();
            MainWindow.makeAndSendCmd(CMD_SERVO_OFFSET_WRITE, 1, 0, MainWindow.UNDEFINECMD);
            Thread.Sleep(80);
            MainWindow.makeAndSendCmd(CMD_LED_CTRL, 1, 0, MainWindow.UNDEFINECMD);
            MainWindow.mut.ReleaseMutex();
        }

        /// <summary>
        /// Command numbers; replies carry the command in byte [4]. CMD_ANGLE_OFFSET_READ and
        /// CMD_SERVO_OFFSET_READ share 19, so each switch lists only one of them, since listing
        /// both would be a duplicate case label.
        /// </summary>
        private const int CMD_MOVE_TIME_READ = 2;
        private const int CMD_MOVE_TIME_WAIT_READ = 8;
        private const int CMD_ID_WRITE = 13;
        private const int CMD_ID_READ = 14;
        private const int CMD_SERVO_OFFSET_WRITE = 17;
        private const int CMD_ANGLE_OFFSET_READ = 19;
        private const int CMD_SERVO_OFFSET_READ = 19;
        private const int CMD_ANGLE_LIMIT_WRITE = 20;
        private const int CMD_ANGLE_LIMIT_READ = 21;
        private const int CMD_VIN_LIMIT_WRITE = 22;
        private const int CMD_VIN_LIMIT_READ = 23;
        private const int CMD_TEMP_MAX_LIMIT_WRITE = 24;
        private const int CMD_TEMP_MAX_LIMIT_READ = 25;
        private const int CMD_TEMP_READ = 26;
        private const int CMD_VIN_READ = 27;
        private const int CMD_POS_READ = 28;
        private const int CMD_MOTOR_MODE_READ = 30;
        private const int CMD_LOAD_STATE_READ = 32;
        private const int CMD_LED_CTRL = 33;
        private const int CMD_LED_CTRL_READ = 34;
        private const int CMD_LED_ERROR_WRITE = 35;
        private const int CMD_LED_ERROR_READ = 36;
        private const int CMD_SERVO_VERSION_READ = 37;
        private const int CMD_SERVO_RGB_SET = 38;
        private const int CMD_SAVE_MAX_POWER_CURRENT = 39;
        private const int CMD_RGB_READ = 40;
        private const int CMD_SET_MAX_POWER_CURRENT = 43;
        private const int CMD_GET_MAX_POWER_CURRENT = 44;
        private const int CMD_CURRENT_READ = 46;
        private const int CMD_EXTEND_READ1 = 47;
        private const int CMD_EXTEND_READ2 = 48;
        private const int CMD_READ_ID_UNIFIED = 254;

        private const int ARGS_GET_CMD_BYTES = 20;         //获取舵机参数，返回帧长度固定为20，均是点对点通信
        private const int CMD_ID_BROADCAST = 254;  //点对点串口通信，发送包含ID号的命令时，ID号占位固定为254

        private const int WARN_OVERHEAT = 1;       //过温检测
        private const int WARN_VOLTAGE = 2;        //超电压检测
        private const int WARN_ANGLE = 4;          //堵转角度超限

        /// <summary>
        /// Returns the value carried by a reply frame. It returns UNDEFINECMD when the frame is
        /// rejected or the command is unknown. It also returns UNDEFINECMD for angle limits, voltage
        /// limits and colour, whose results are stored straight into the fields. Those three cases
        /// post a UI update and Wait() for it, so this method must not run on the UI thread.
        /// </summary>
        public int AnalyseData(byte[] rxData)
        {
            if (CheckCmdAvalid(rxData))
            {
                // Byte [4] holds the command that the reply answers.
                uint cmd = rxData[4];
                switch (cmd)
                {
                    case CMD_ID_READ:
                        return rxData[5];
                    case CMD_ANGLE_OFFSET_READ:
                        // Length 5 means the offset has two bytes: the low byte in [5] and a
                        // signed high byte in [6]. [5]=212 and [6]=254 give -2 × 256 + 212 = -300.
                        if (rxData[3] == 5)
                        {
                            int temp = 0;
                            if (rxData[6] < 128) temp = rxData[6];
                            else
                            {
                                temp = -1 * (256 - rxData[6]);
                            }
                            int offSet = (temp * 256) + rxData[5];
                            return offSet;
                        }
                        else
                        {
                            // Otherwise the offset is one signed byte: 200 gives -(256 - 200) =
                            // -56.
                            if (rxData[5] < 128) return rxData[5];
                            else return -1 * (256 - rxData[5]);
                        }
                    case CMD_ANGLE_LIMIT_READ:
                        int tempAngle = 0;
                        // Each limit is a low byte plus a signed high byte: [5]=220 and [6]=5 give
                        // 5 × 256 + 220 = 1500. The maximum uses [7] and [8] the same way.
                        if (rxData[6] < 128) tempAngle = rxData[6];
                        else
                        {
                            tempAngle = -1 * (256 - rxData[6]);
                        }
                        m_AngleMin = tempAngle * 256 + rxData[5];

                        if (rxData[8] < 128) tempAngle = rxData[8];
                        else
                        {
                            tempAngle = -1 * (256 - rxData[8]);
                        }
                        m_AngelMax = tempAngle * 256 + rxData[7];

                        Task.Factory.StartNew(() => UpdateAngle(), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
                        break;
                    case CMD_VIN_LIMIT_READ:
                        // Unsigned values in thousandths: [5]=148 and [6]=17 give 17 × 256 + 148 =
                        // 4500, stored as 4.5.
                        VolMin_Temp = (rxData[6] * 256 + rxData[5]) / 1000.0;
                        VolMax_Temp = (rxData[8] * 256 + rxData[7]) / 1000.0;
                        Task.Factory.StartNew(() => UpdateVol(), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
                        break;
                    case CMD_TEMP_MAX_LIMIT_READ:
                        return rxData[5];
                    case CMD_LED_CTRL_READ:
                        return rxData[5];
                    case CMD_LED_ERROR_READ:
                        return rxData[5];
                    case CMD_RGB_READ:
                        rValue = rxData[5];
                        gValue = rxData[6];
                        bValue = rxData[7];
                        
                        Task.Factory.StartNew(() => UpdateRGBValue(), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
                        break;
                    case CMD_CURRENT_READ:
                        // An unsigned two-byte value: [5]=16 and [6]=1 give 272.
                        return (rxData[6] & 0x00FF) * 256 + rxData[5];
                    case CMD_GET_MAX_POWER_CURRENT:
                        return rxData[5];
                    default:
                        return MainWindow.UNDEFINECMD;
                }
            }
            else
            {
                return MainWindow.UNDEFINECMD;
            }
            // Reached after the angle, voltage and colour cases break out of the switch.
            return MainWindow.UNDEFINECMD;
        }
        /// <summary>
        /// Accepts a reply only with all of these: the 0x55 0x55 header, byte [2] below 255, a
        /// length byte [3] below 8, a command [4] from the read list below, and a checksum at
        /// [3] + 2 that matches.
        /// </summary>
        public bool CheckCmdAvalid(byte[] rxData)
        {
            uint SumCheck = 0;
            // Because [3] is below 8, the checksum index [3] + 2 is at most 9, inside the 20-byte
            // buffer.
            if (rxData[0] == 0x55 && rxData[1] == 0x55 && rxData[2] < 255 && rxData[3] < 8)
            {
                uint commandAddr = rxData[4];
                //判断命令符是否在命令列表内
                switch (commandAddr)
                {
                    case CMD_MOVE_TIME_READ:
                    case CMD_MOVE_TIME_WAIT_READ:
                    case CMD_ID_READ:
                    case CMD_ANGLE_OFFSET_READ:
                    case CMD_ANGLE_LIMIT_READ:
                    case CMD_VIN_LIMIT_READ:
                    case CMD_TEMP_MAX_LIMIT_READ:
                    case CMD_TEMP_READ:
                    case CMD_VIN_READ:
                    case CMD_POS_READ:
                    case CMD_MOTOR_MODE_READ:
                    case CMD_LOAD_STATE_READ:
                    case CMD_LED_CTRL_READ:
                    case CMD_LED_ERROR_READ:
                    case CMD_SERVO_VERSION_READ:
                    case CMD_RGB_READ:
                    case CMD_GET_MAX_POWER_CURRENT:
                    case CMD_CURRENT_READ:
                    case CMD_EXTEND_READ1:
                    case CMD_EXTEND_READ2:
                        // The checksum covers bytes [2] through [3] + 1 and is the low byte of the
                        // inverted sum. With [2]=1, [3]=4, [4]=14 and [5]=1 the sum is 20, so [6]
                        // must be 235.
                        for (int i = 2; i < (rxData[3] + 2); i++)
                        {
                            SumCheck += rxData[i];
                        }

                        SumCheck = ~SumCheck & 0x000000ff;
                        return SumCheck == rxData[rxData[3] + 2];
                    default:
                        return false;
                }
            }
            return false;
        }
        //整数判定
        //ID判定
        private void editIDKeyDown(object sender, KeyEventArgs e)
        {
            // Only digit keys reach the text; Enter is marked handled too but is still checked
            // below. On Enter, empty text or a number over 253 puts servoID back into the box, and
            // a valid number becomes servoID. editIDChange already rejects other input, so Enter
            // mostly re-reads the current value.
            TextBox editIDTextbox = sender as TextBox;
            //限定只能输入数字
            if (e.Key >= Key.D0 && e.Key <= Key.D9 || e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
            {
                e.Handled = false;
            }
            else e.Handled = true;

            if (e.Key == Key.Enter)
            {
                if (editIDTextbox.Text.Length == 0 || Convert.ToInt32(editIDTextbox.Text) > 253 || Convert.ToInt32(editIDTextbox.Text) < 0)
                {
                    editIDTextbox.Text = Convert.ToString(servoID);
                }else
                {
                    try
                    {
                        servoID = Convert.ToUInt32(editIDTextbox.Text);
                    }catch
                    {
                        servoID = 1;
                        idBox.Text = "1";
                    }
                    
                }
            }
        }

        /// <summary>
        /// Same rule as Enter. Empty text or a number over 253 puts servoID back into the box;
        /// otherwise the text becomes servoID.
        /// </summary>
        private void editIDLostFocus(object sender, RoutedEventArgs e)
        {
            TextBox edit = sender as TextBox;
            if (edit.Text.Length == 0 || Convert.ToInt32(edit.Text) > 253 || Convert.ToInt32(edit.Text) < 0)
            {
                edit.Text = Convert.ToString(servoID);
            }else
            {
                servoID = Convert.ToUInt32(edit.Text);
            }
        }

        /// <summary>
        /// Accepts an edit only when the whole text is digits that parse to at most 253. Otherwise
        /// the inserted characters are removed and the caret returns to where they were. With "25",
        /// typing "4" gives 254, which is removed and leaves "25". The removal raises this handler
        /// again with nothing added, so it stops there. Deletions are not checked and do not update
        /// servoID.
        /// </summary>
        private void editIDChange(object sender, TextChangedEventArgs e)
        {
            TextBox edit = sender as TextBox;
            TextChange[] changes = new TextChange[e.Changes.Count];
            byte[] dataBytes = new byte[edit.Text.Length];
            bool isNumberic = true;
            e.Changes.CopyTo(changes, 0);
            int offset = changes[0].Offset;
            dataBytes = Encoding.Default.GetBytes(edit.Text);
            for (int i = 0; i < edit.Text.Length; ++i)
            {
                // Bytes 48 to 57 are the ASCII digits '0' to '9'.
                isNumberic = isNumberic && (Convert.ToInt32(dataBytes[i]) > 47 && Convert.ToInt32(dataBytes[i]) < 58);
            }

            if (changes[0].AddedLength > 0)
            {
                if (!isNumberic || !int.TryParse(edit.Text, out int id) || id > 253)
                {
                    edit.Text = edit.Text.Remove(offset, changes[0].AddedLength);
                    edit.Select(offset, 0);
                }else
                {
                    servoID = Convert.ToUInt32(edit.Text);
                }
            }
        }

        //Deviation判定
        private void devKeyDown(object sender, KeyEventArgs e)
        {
            // Lets digits and the main-keyboard minus key through. On Enter, a minus anywhere but
            // first resets the offset to 0. A number inside MIN_DEV..MAX_DEV is applied, and one
            // outside puts m_DevOffset back into the box. Text that cannot be converted falls back
            // to m_DevOffsetBack. Each applied value moves devSlider with inputDevFlag set, so
            // deviationChange sends it.
            TextBox editDevTextbox = sender as TextBox;
            if (e.Key >= Key.D0 && e.Key <= Key.D9 || e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
            {
                e.Handled = false;
            }
            else
            {
                if(e.Key == Key.OemMinus)
                {
                    e.Handled = false;
                }else
                {
                    e.Handled = true;
                }
            }

            if (e.Key == Key.Enter)
            {
                if (!checkFormat(editDevTextbox.Text))
                {
                    m_DevOffset = 0;
                    if (devSlider != null){
                        // If the slider already shows this value, no change event fires, and
                        // inputDevFlag stays set until the next slider change.
                        inputDevFlag = true;
                        devSlider.Value = m_DevOffset;}
                    editDevTextbox.Text = "0";
                }
                else
                {
                    try
                    {
                        if (editDevTextbox.Text.Length == 0 || Convert.ToInt32(editDevTextbox.Text) > MAX_DEV || Convert.ToInt32(editDevTextbox.Text) < MIN_DEV)
                        {
                            editDevTextbox.Text = Convert.ToString(m_DevOffset);
                        } else
                        {
                            m_DevOffset = Convert.ToInt32(editDevTextbox.Text);
                            if (devSlider != null){
                                inputDevFlag = true;
                                devSlider.Value = m_DevOffset;}
                        }
                    }catch
                    {
                        m_DevOffset = m_DevOffsetBack;
                        if (devSlider != null){
                            inputDevFlag = true;
                            devSlider.Value = m_DevOffset;}
                    }
                }
                
            }
        }
        /// <summary>
        /// Same checks as Enter in devKeyDown, with two differences. A lone "-" counts as empty
        /// text, and a conversion failure shows value_erro instead of restoring m_DevOffsetBack.
        /// </summary>
        private void devLostFocus(object sender, RoutedEventArgs e)
        {
            TextBox edit = sender as TextBox;
            if (!checkFormat(edit.Text))
            {
                m_DevOffset = 0;
                if (devSlider != null){
                    inputDevFlag = true;
                    devSlider.Value = m_DevOffset;}
                edit.Text = "0";
            }
            else
            {
                try
                {
                    if (edit.Text.Length == 0 || edit.Text == "-" || Convert.ToInt32(edit.Text) > MAX_DEV || Convert.ToInt32(edit.Text) < MIN_DEV)
                    {
                        edit.Text = Convert.ToString(m_DevOffset);
                    }else
                    {
                        m_DevOffset = Convert.ToInt32(edit.Text);
                        if (devSlider != null){
                            inputDevFlag = true;
                            devSlider.Value = m_DevOffset;}
                    }
                }catch{
                    MessageBox.Show(TryFindResource("value_erro") as string);
                }
            }
        }

        /// <summary>
        /// Runs on every text change that adds characters, including programmatic ones. A lone "-"
        /// passes so a negative number can be typed. A number outside MIN_DEV..MAX_DEV loses the
        /// inserted characters, and text that does not parse, such as "1-", shows value_erro.
        /// </summary>
        private void devChange(object sender, TextChangedEventArgs e)
        {
            TextBox edit = sender as TextBox;
            TextChange[] changes = new TextChange[e.Changes.Count];
            e.Changes.CopyTo(changes, 0);
            int offset = changes[0].Offset;

            if (changes[0].AddedLength > 0)
            {
                if (edit.Text == "-") return;

                try
                {
                    if (Convert.ToInt32(edit.Text) > MAX_DEV || Convert.ToInt32(edit.Text) < MIN_DEV)
                    {
                        edit.Text = edit.Text.Remove(offset, changes[0].AddedLength);
                        edit.Select(offset, 0);
                    }
                }
                catch{
                    MessageBox.Show(TryFindResource("value_erro") as string);
                }
            }
        }

        /// <summary>
        /// Returns false only when a '-' (character code 45) sits after the first position. "-12"
        /// and an empty string pass, "1-2" fails, and digits are not checked at all.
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

        private void limitTempChecked(object sender, RoutedEventArgs e)
        {
            m_LedWarning |= WARN_OVERHEAT;
        }

        private void limitTempUnChecked(object sender, RoutedEventArgs e)
        {
            // Clears bit 1 and keeps bits 2 and 4, so 7 becomes 6.
            m_LedWarning &= 0x06;
        }


        private void limitVolChecked(object sender, RoutedEventArgs e)
        {
            m_LedWarning |= WARN_VOLTAGE;
        }

        private void limitVolUnChecked(object sender, RoutedEventArgs e)
        {
            // Clears bit 2 and keeps bits 1 and 4, so 7 becomes 5.
            m_LedWarning &= 0x05;
        }
        private void limitRunChecked(object sender, RoutedEventArgs e)
        {
            m_LedWarning |= WARN_ANGLE;
        }

        private void limitRunUnChecked(object sender, RoutedEventArgs e)
        {
            // Clears bit 4 and keeps bits 1 and 2, so 7 becomes 3.
            m_LedWarning &= 0x03;
        }

        /// <summary>
        /// Loads the dictionary the way the constructor does, chosen by the flag instead of the
        /// culture. It then re-applies the version-dependent titles and limits.
        /// </summary>
        public void setLanguage(bool chineseLan)
        {
            //加载语言设置
            ResourceDictionary language = null;
            string strLanguage;

            if (chineseLan)
            {
                strLanguage = "zh-CN";
            }
            else
            {
                strLanguage = "DefaultLanguage";
            }

            language = Application.LoadComponent(new Uri($@"Language\{strLanguage}.xaml", UriKind.Relative)) as ResourceDictionary;
            if (language != null)
            {
                if (Resources.MergedDictionaries.Count > 0)
                {
                    Resources.MergedDictionaries.Clear();
                }
                Resources.MergedDictionaries.Add(language);
            }

            updateViewByServoVersion();
        }

        /// <summary>
        /// Every slider change updates m_DevOffset. Nothing is sent while forceDev0 or noSendDev is
        /// set; each flag is cleared by the change it suppressed. Otherwise the offset goes to
        /// servoID at once: as one parameter inside MIN_DEV..MAX_DEV, or as two bytes outside that
        /// range. A change that came from typed entry also records the value in m_DevOffsetBack.
        /// </summary>
        private void deviationChange(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (forceDev0)
            {
                m_DevOffset = (int)devSlider.Value;
                forceDev0 = false;
            }
            else
            {
                m_DevOffset = (int)devSlider.Value;
                if (!noSendDev)
                {
                    if (inputDevFlag)
                    {
                        m_DevOffsetBack = m_DevOffset;
                        inputDevFlag = false;
                        if (m_DevOffset < MIN_DEV || m_DevOffset > MAX_DEV)
                        {
                            int pars0 = m_DevOffset & 0xFF;
                            int pars1 = ((m_DevOffset) >> 8) & 0xFF;
                            MainWindow.makeAndSend3_2Cmd(CMD_SERVO_OFFSET_WRITE, servoID, pars0, pars1, MainWindow.UNDEFINECMD);
                        }
                        else
                        {
                            MainWindow.makeAndSendCmd(CMD_SERVO_OFFSET_WRITE, servoID, m_DevOffset, MainWindow.UNDEFINECMD);
                        }
                    }
                    else
                    {
                        if (m_DevOffset < MIN_DEV || m_DevOffset > MAX_DEV)
                        {
                            int pars0 = m_DevOffset & 0xFF;
                            int pars1 = ((m_DevOffset) >> 8) & 0xFF;
                            MainWindow.makeAndSend3_2Cmd(CMD_SERVO_OFFSET_WRITE, servoID, pars0, pars1, MainWindow.UNDEFINECMD);
                        }
                        else
                        {
                            MainWindow.makeAndSendCmd(CMD_SERVO_OFFSET_WRITE, servoID, m_DevOffset, MainWindow.UNDEFINECMD);
                        }
                    }
                }
                else noSendDev = false;
            }
        }

        /// <summary>
        /// Any move of the red slider stores its level, shows it in rValueTB and clears both red
        /// radio buttons. It then sends all three current levels to servoID. The null checks cover
        /// events raised before the radio buttons exist.
        /// </summary>
        private void rValueChange(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            rValue = (uint)rSlider.Value;

            rValueTB.Text = rValue.ToString();
            if(rBreaCheck != null) rBreaCheck.IsChecked = false;
            if(rNoChangeCheck != null) rNoChangeCheck.IsChecked = false;
            MainWindow.makeAndSend3_1Cmd(CMD_SERVO_RGB_SET, servoID, (int)rValue, (int)gValue, (int)bValue);

        }

        /// <summary>
        /// Same as the red handler, for green.
        /// </summary>
        private void gValueChange(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            gValue = (uint)gSlider.Value;

            gValueTB.Text = gValue.ToString();
            if (gBreaCheck != null) gBreaCheck.IsChecked = false;
            if (gNoChangeCheck != null) gNoChangeCheck.IsChecked = false;
            MainWindow.makeAndSend3_1Cmd(CMD_SERVO_RGB_SET, servoID, (int)rValue, (int)gValue, (int)bValue);

        }

        /// <summary>
        /// Same as the red handler, for blue.
        /// </summary>
        private void bValueChange(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            bValue = (uint)bSlider.Value;

            bValueTB.Text = bValue.ToString();
            if (bBreaCheck != null) bBreaCheck.IsChecked = false;
            if (bNoChangeCheck != null) bNoChangeCheck.IsChecked = false;
            MainWindow.makeAndSend3_1Cmd(CMD_SERVO_RGB_SET, servoID, (int)rValue, (int)gValue, (int)bValue);

        }

        /// <summary>
        /// Once its first Checked event has passed, sends 254 for red with the current green and
        /// blue levels.
        /// </summary>
        private void rBreaChecked(object sender, RoutedEventArgs e)
        {
            if (!rChangeFlag)
            {
                rChangeFlag = true;
            }
            else
            {
                rValue = 254;
                MainWindow.makeAndSend3_1Cmd(CMD_SERVO_RGB_SET, servoID, (int)rValue, (int)gValue, (int)bValue);
            }
        }

        /// <summary>
        /// Sends 255 for red with the current green and blue levels each time it is checked.
        /// </summary>
        private void rNoChangeChecked(object sender, RoutedEventArgs e)
        {
            rValue = 255;
            MainWindow.makeAndSend3_1Cmd(CMD_SERVO_RGB_SET, servoID, (int)rValue, (int)gValue, (int)bValue);
        }

        private void gBreaChecked(object sender, RoutedEventArgs e)
        {
            if (!gChangeFlag)
            {
                gChangeFlag = true;
            }
            else
            {
                gValue = 254;
                MainWindow.makeAndSend3_1Cmd(CMD_SERVO_RGB_SET, servoID, (int)rValue, (int)gValue, (int)bValue);
            }
        }

        private void gNoChangeChecked(object sender, RoutedEventArgs e)
        {
            gValue = 255;
            MainWindow.makeAndSend3_1Cmd(CMD_SERVO_RGB_SET, servoID, (int)rValue, (int)gValue, (int)bValue);
        }

        private void bBreaChecked(object sender, RoutedEventArgs e)
        {
            if (!bChangeFlag)
            {
                bChangeFlag = true;
            }
            else
            {
                bValue = 254;
                MainWindow.makeAndSend3_1Cmd(CMD_SERVO_RGB_SET, servoID, (int)rValue, (int)gValue, (int)bValue);
            }
        }

        private void bNoChangeChecked(object sender, RoutedEventArgs e)
        {
            bValue = 255;
            MainWindow.makeAndSend3_1Cmd(CMD_SERVO_RGB_SET, servoID, (int)rValue, (int)gValue, (int)bValue);
        }

        /// <summary>
        /// Hides the navigation bar that a hosting frame or window would otherwise show for this
        /// page.
        /// </summary>
        private void initLoaded(object sender, RoutedEventArgs e)
        {
            ShowsNavigationUI = false;
        }

        /// <summary>
        /// When breathing is cleared, red returns to the slider's level without sending; the next
        /// colour send carries it.
        /// </summary>
        private void rBreaUnChecked(object sender, RoutedEventArgs e)
        {
                rValue = (uint)rSlider.Value;
        }

        /// <summary>
        /// Same as the breathing case: red returns to the slider level without sending.
        /// </summary>
        private void rNoChangeUnChecked(object sender, RoutedEventArgs e)
        {
                rValue = (uint)rSlider.Value;
        }

        private void gBreaUnChecked(object sender, RoutedEventArgs e)
        {
                gValue = (uint)gSlider.Value;
        }

        private void gNoChangeUnChecked(object sender, RoutedEventArgs e)
        {
                gValue = (uint)gSlider.Value;
        }

        private void bBreaUnChecked(object sender, RoutedEventArgs e)
        {
                bValue = (uint)bSlider.Value;
        }

        private void bNoChangeUnChecked(object sender, RoutedEventArgs e)
        {
                bValue = (uint)bSlider.Value;
        }

        /// <summary>
        /// Shows the progress panel, sets flag 1, disables the set button, then starts the write
        /// thread and the progress thread together. A checked breathing button takes precedence
        /// over the slider and forces 254 for its channel.
        /// </summary>
        private void setAllArgs(object sender, RoutedEventArgs e)
        {
            if (MainWindow.connectStatus)
            {
                showSet.Visibility = Visibility.Visible;
                setStatusFlag = 1;
                setBT.IsEnabled = false;
                if(rBreaCheck.IsChecked.GetValueOrDefault()) rValue = 254;
                if (gBreaCheck.IsChecked.GetValueOrDefault()) gValue = 254;
                if (bBreaCheck.IsChecked.GetValueOrDefault()) bValue = 254;
                (new Thread(setAllArgsThread)).Start();
                (new Thread(setProgressThread)).Start();
            }
            else
                MessageBox.Show(TryFindResource("connect_tips") as string);
        }

        /// <summary>
        /// Writes every setting with address 254 instead of servoID, including the new ID. Unlike
        /// setSingleArgsThread, it sends colour first without a version check and does not read the
        /// version.
        /// </summary>
        public void setAllArgsThread()
        { 
            MainWindow.mut.WaitOne();
            
            MainWindow.makeAndSend3_1Cmd(CMD_SERVO_RGB_SET, CMD_READ_ID_UNIFIED, (int)rValue, (int)gValue, (int)bValue);
            Thread.Sleep(50);

            if (m_DevOffset < MIN_DEV || m_DevOffset > MAX_DEV)
            {
                int pars0 = m_DevOffset & 0xFF;
                int pars1 = ((m_DevOffset) >> 8) & 0xFF;
                MainWindow.makeAndSend3_2Cmd(CMD_SERVO_OFFSET_WRITE, CMD_READ_ID_UNIFIED, pars0, pars1, MainWindow.UNDEFINECMD);
            }
            else
            {
                MainWindow.makeAndSendCmd(CMD_SERVO_OFFSET_WRITE, CMD_READ_ID_UNIFIED, m_DevOffset, MainWindow.UNDEFINECMD);
            }

            // The ID is written after the colour and offset commands, which were also addressed to
            // 254.
            MainWindow.makeAndSendCmd(CMD_ID_WRITE, CMD_READ_ID_UNIFIED, (int)servoID, MainWindow.UNDEFINECMD);
            Thread.Sleep(50);

            MainWindow.makeAndSendCmd(CMD_ANGLE_LIMIT_WRITE, CMD_READ_ID_UNIFIED, m_AngleMin, m_AngelMax);
            Thread.Sleep(50);

            MainWindow.makeAndSendCmd(CMD_VIN_LIMIT_WRITE, CMD_READ_ID_UNIFIED, (int)(VolMin_Temp * 1000), (int)(VolMax_Temp * 1000));
            Thread.Sleep(50);

            MainWindow.makeAndSendCmd(CMD_TEMP_MAX_LIMIT_WRITE, CMD_READ_ID_UNIFIED, m_TempMax, MainWindow.UNDEFINECMD);
            Thread.Sleep(50);

            MainWindow.makeAndSendCmd(CMD_LED_ERROR_WRITE, CMD_READ_ID_UNIFIED, m_LedWarning, MainWindow.UNDEFINECMD);
            Thread.Sleep(50);

            if (MainWindow.versionID >= MainWindow.newVersionID)
            {
                MainWindow.makeAndSendCmd(CMD_SAVE_MAX_POWER_CURRENT, CMD_READ_ID_UNIFIED, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
                Thread.Sleep(50);
                MainWindow.makeAndSendCmd(CMD_SET_MAX_POWER_CURRENT, CMD_READ_ID_UNIFIED, currentPower, MainWindow.UNDEFINECMD);
                Thread.Sleep(50);
            }

            if (MainWindow.connectStatus)
                setStatusFlag = 2;
            else
                setStatusFlag = 3;

            MainWindow.mut.ReleaseMutex();
        }

        /// <summary>
        /// Starts readSingleArgsThread on its own thread when connected; otherwise it shows
        /// connect_tips.
        /// </summary>
        private void readSingleArgs(object sender, RoutedEventArgs e)
        {
            if (MainWindow.connectStatus)
                (new Thread(readSingleArgsThread)).Start();
            else
                MessageBox.Show(TryFindResource("connect_tips") as string);
        }

        /// <summary>
        /// Reads every setting from the connected servo into the fields and controls. Each step
        /// sends a command, waits readSleep, and parses the reply only when ReadData returns
        /// READDATASUCCESS. A failed step leaves its readStatus bit clear, so readStatusTips lists
        /// it.
        /// </summary>
        public void readSingleArgsThread()
        {
            int dataTemp;

            MainWindow.mut.WaitOne();
            byte[] rxBuffer = new byte[ARGS_GET_CMD_BYTES];
            Array.Clear(rxBuffer, 0, rxBuffer.Length);

            //读ID
            MainWindow.makeAndSendCmd(CMD_ID_READ, CMD_READ_ID_UNIFIED, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
            Thread.Sleep(readSleep);
            if (MainWindow.ReadData(rxBuffer) == MainWindow.READDATASUCCESS)
            {
                dataTemp = AnalyseData(rxBuffer);
                // An ID of 254 or more leaves servoID as typed, and later commands address that
                // ID.
                if ((dataTemp != MainWindow.UNDEFINECMD) && (dataTemp < CMD_ID_BROADCAST))
                {
                    servoID = (uint)dataTemp;
                    Task.Factory.StartNew(() => UpdateID(), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
                }
            }
            Thread.Sleep(readSleep);

            //在发下去src代码都固件前先获取舵机数据
            MainWindow.makeAndSendCmd(CMD_SERVO_VERSION_READ, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
            Thread.Sleep(readSleep);
            if (MainWindow.ReadData(rxBuffer) == MainWindow.READDATASUCCESS)
            {
                if (rxBuffer[4] == CMD_SERVO_VERSION_READ)
                {
                    // Stored before the colour and power branch below, so that branch follows the
                    // servo just read.
                    MainWindow.versionID = rxBuffer[5];
                    Task.Factory.StartNew(() => updateViewByServoVersion(), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
                }
            }

            Thread.Sleep(readSleep);

            //读offset
            MainWindow.makeAndSendCmd(CMD_SERVO_OFFSET_READ, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
            Thread.Sleep(readSleep);
            if (MainWindow.ReadData(rxBuffer) == MainWindow.READDATASUCCESS)
            {
                dataTemp = AnalyseData(rxBuffer);
                Array.Clear(rxBuffer, 0, rxBuffer.Length);
                if (dataTemp != MainWindow.UNDEFINECMD)
                {
                    m_DevOffset = dataTemp;
                    Task.Factory.StartNew(() => UpdateDev(), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
                }
            }
            Thread.Sleep(readSleep);

            //读角度范围
            MainWindow.makeAndSendCmd(CMD_ANGLE_LIMIT_READ, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
            Thread.Sleep(readSleep);
            if (MainWindow.ReadData(rxBuffer) == MainWindow.READDATASUCCESS)
            {
                // AnalyseData stores m_AngleMin and m_AngelMax and updates the sliders itself,
                // then returns UNDEFINECMD; here that value is not a failure sign. Voltage limits and
                // colour below work the same way.
                dataTemp = AnalyseData(rxBuffer);
                Array.Clear(rxBuffer, 0, rxBuffer.Length);
            }
            Thread.Sleep(readSleep);

            //读电压限制
            MainWindow.makeAndSendCmd(CMD_VIN_LIMIT_READ, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
            Thread.Sleep(readSleep);
            if (MainWindow.ReadData(rxBuffer) == MainWindow.READDATASUCCESS)
            {
                dataTemp = AnalyseData(rxBuffer);
                Array.Clear(rxBuffer, 0, rxBuffer.Length);
            }
            Thread.Sleep(readSleep);

            //读最大温度限制
            MainWindow.makeAndSendCmd(CMD_TEMP_MAX_LIMIT_READ, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
            Thread.Sleep(readSleep);
            if (MainWindow.ReadData(rxBuffer) == MainWindow.READDATASUCCESS)
            {
                dataTemp = AnalyseData(rxBuffer);
                Array.Clear(rxBuffer, 0, rxBuffer.Length);
                if (dataTemp != MainWindow.UNDEFINECMD)
                {
                    m_TempMax = dataTemp;
                    Task.Factory.StartNew(() => UpdateTemp(), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
                }
            }
            Thread.Sleep(readSleep);

            //读LED开关状态
            MainWindow.makeAndSendCmd(CMD_LED_CTRL_READ, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
            Thread.Sleep(readSleep);
            if (MainWindow.ReadData(rxBuffer) == MainWindow.READDATASUCCESS)
            {
                dataTemp = AnalyseData(rxBuffer);
                Array.Clear(rxBuffer, 0, rxBuffer.Length);
                if (dataTemp != MainWindow.UNDEFINECMD)
                {
                    if (dataTemp == 0)
                    {
                        m_LedStatus = 0;
                        ledStatus = true;
                    }
                    else if (dataTemp == 1)
                    {
                        m_LedStatus = 1;
                        ledStatus = false;
                    }
                    Task.Factory.StartNew(() => UpdateLed(), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
                }
            }
            Thread.Sleep(readSleep);

            //读LED报警
            MainWindow.makeAndSendCmd(CMD_LED_ERROR_READ, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
            Thread.Sleep(readSleep);
            if (MainWindow.ReadData(rxBuffer) == MainWindow.READDATASUCCESS)
            {
                dataTemp = AnalyseData(rxBuffer);
                Array.Clear(rxBuffer, 0, rxBuffer.Length);
                if (dataTemp != MainWindow.UNDEFINECMD)
                {
                    m_LedWarning = dataTemp;
                    Task.Factory.StartNew(() => setWarning(m_LedWarning), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
                }
            }

            if(MainWindow.versionID >= MainWindow.newVersionID)
            {
                //读RGB值
                MainWindow.makeAndSendCmd(CMD_RGB_READ, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
                Thread.Sleep(readSleep);
                if (MainWindow.ReadData(rxBuffer) == MainWindow.READDATASUCCESS)
                {
                    dataTemp = AnalyseData(rxBuffer);
                    Array.Clear(rxBuffer, 0, rxBuffer.Length);
                    
                }

                //读功率
                MainWindow.makeAndSendCmd(CMD_GET_MAX_POWER_CURRENT, servoID, MainWindow.UNDEFINECMD, MainWindow.UNDEFINECMD);
                Thread.Sleep(readSleep);
                if (MainWindow.ReadData(rxBuffer) == MainWindow.READDATASUCCESS)
                {
                    dataTemp = AnalyseData(rxBuffer);
                    Array.Clear(rxBuffer, 0, rxBuffer.Length);
                    if (dataTemp != MainWindow.UNDEFINECMD)
                    {
                        // dataTemp is captured by the lambda, and Wait() runs UpdateMaxPowerValue
                        // before dataTemp can change.
                        Task.Factory.StartNew(() => UpdateMaxPowerValue(dataTemp), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
                    }
                }
            }
            //弹出同步结果
            Task.Factory.StartNew(() => readStatusTips(), new CancellationTokenSource().Token, TaskCreationOptions.None, _syncContextTaskScheduler).Wait();
            // Released by the same thread that took the mutex, after the result box has been
            // closed.
            MainWindow.mut.ReleaseMutex();
        }

        /// <summary>
        /// Same as setAllArgs, but the write thread addresses servoID and reads the firmware
        /// version first.
        /// </summary>
        private void setSingleArgs(object sender, RoutedEventArgs e)
        {
            if (MainWindow.connectStatus)
            {
                showSet.Visibility = Visibility.Visible;
                setStatusFlag = 1;
                setBT.IsEnabled = false;
                if (rBreaCheck.IsChecked.GetValueOrDefault()) rValue = 254;
                if (gBreaCheck.IsChecked.GetValueOrDefault()) gValue = 254;
                if (bBreaCheck.IsChecked.GetValueOrDefault()) bValue = 254;
                (new Thread(setSingleArgsThread)).Start();
                (new Thread(setProgressThread)).Start();
            }
            else
                MessageBox.Show(TryFindResource("connect_tips") as string);
        }

        //整数判定
        //当前ID
        private void editCurIDKeyDown(object sender, KeyEventArgs e)
        {
            // Same rules as the servo ID box, applied to curID.
            TextBox editIDTextbox = sender as TextBox;

            if (e.Key >= Key.D0 && e.Key <= Key.D9 || e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
            {
                e.Handled = false;
            }
            else e.Handled = true;

            if (e.Key == Key.Enter)
            {
                if (editIDTextbox.Text.Length == 0 || Convert.ToInt32(editIDTextbox.Text) > 253 || Convert.ToInt32(editIDTextbox.Text) < 0)
                {
                    editIDTextbox.Text = Convert.ToString(curID);
                }
                else
                {
                    try
                    {
                        curID = Convert.ToUInt32(editIDTextbox.Text);
                    }
                    catch 
                    {
                        curID = 1;
                    }

                }
            }
        }

        /// <summary>
        /// Same rule as the servo ID box: empty text or a number over 253 puts curID back into the
        /// box.
        /// </summary>
        private void editCurIDLostFocus(object sender, RoutedEventArgs e)
        {
            TextBox edit = sender as TextBox;
            if (edit.Text.Length == 0 || Convert.ToInt32(edit.Text) > 253 || Convert.ToInt32(edit.Text) < 0)
            {
                edit.Text = Convert.ToString(curID);
            }
            else
            {
                curID = Convert.ToUInt32(edit.Text);
            }
        }

        /// <summary>
        /// Same digit and 253 checks as editIDChange, storing accepted values in curID.
        /// </summary>
        private void editCurIDChange(object sender, TextChangedEventArgs e)
        {
            TextBox edit = sender as TextBox;
            TextChange[] changes = new TextChange[e.Changes.Count];
            byte[] dataBytes = new byte[edit.Text.Length];
            bool isNumberic = true;
            e.Changes.CopyTo(changes, 0);
            int offset = changes[0].Offset;
            dataBytes = Encoding.Default.GetBytes(edit.Text);
            for (int i = 0; i < edit.Text.Length; ++i)
            {
                isNumberic = isNumberic && (Convert.ToInt32(dataBytes[i]) > 47 && Convert.ToInt32(dataBytes[i]) < 58);
            }

            if (changes[0].AddedLength > 0)
            {
                if (!isNumberic || !int.TryParse(edit.Text, out int id) || id > 253)
                {
                    edit.Text = edit.Text.Remove(offset, changes[0].AddedLength);
                    edit.Select(offset, 0);
                }
                else
                {
                    curID = Convert.ToUInt32(edit.Text);
                }
            }
        }

        //目标ID
        private void editTargetIDKeyDown(object sender, KeyEventArgs e)
        {
            // Same rules as the servo ID box, storing the value in targetID as a signed int.
            TextBox editIDTextbox = sender as TextBox;
            //限定只能输入数字
            if (e.Key >= Key.D0 && e.Key <= Key.D9 || e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
            {
                e.Handled = false;
            }
            else e.Handled = true;

            if (e.Key == Key.Enter)
            {
                if (editIDTextbox.Text.Length == 0 || Convert.ToInt32(editIDTextbox.Text) > 253 || Convert.ToInt32(editIDTextbox.Text) < 0)
                {
                    editIDTextbox.Text = Convert.ToString(targetID);
                }
                else
                {
                    try
                    {
                        targetID = Convert.ToInt32(editIDTextbox.Text);
                    }
                    catch
                    {
                        targetID = 1;
                    }

                }
            }
        }

        /// <summary>
        /// Empty text or a number over 253 puts targetID back into the box; otherwise the text
        /// becomes targetID.
        /// </summary>
        private void editTargetIDLostFocus(object sender, RoutedEventArgs e)
        {
            TextBox edit = sender as TextBox;
            if (edit.Text.Length == 0 || Convert.ToInt32(edit.Text) > 253 || Convert.ToInt32(edit.Text) < 0)
            {
                edit.Text = Convert.ToString(targetID);
            }
            else
            {
                targetID = Convert.ToInt32(edit.Text);
            }
        }

        //限定只能输入数字
        private void editTargetIDChange(object sender, TextChangedEventArgs e)
        {
            // Same digit and 253 checks as editIDChange, storing accepted values in targetID.
            TextBox edit = sender as TextBox;
            TextChange[] changes = new TextChange[e.Changes.Count];
            byte[] dataBytes = new byte[edit.Text.Length];
            bool isNumberic = true;
            e.Changes.CopyTo(changes, 0);
            int offset = changes[0].Offset;
            dataBytes = Encoding.Default.GetBytes(edit.Text);
            for (int i = 0; i < edit.Text.Length; ++i)
            {
                isNumberic = isNumberic && (Convert.ToInt32(dataBytes[i]) > 47 && Convert.ToInt32(dataBytes[i]) < 58);
            }

            if (changes[0].AddedLength > 0)
            {
                if (!isNumberic || !int.TryParse(edit.Text, out int id) || id > 253)
                {
                    edit.Text = edit.Text.Remove(offset, changes[0].AddedLength);
                    edit.Select(offset, 0);
                }
                else
                {
                    targetID = Convert.ToInt32(edit.Text);
                }
            }
        }

        /// <summary>
        /// Only stored here; write threads send it on newer firmware.
        /// </summary>
        private void maxPowerChange(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            currentPower = (int)maxCurrentPower.Value;
        }

        /// <summary>
        /// Click handler that steps the offset once. It uses the same read, step, write and re-read
        /// as timeCycle, so the slider's range bounds the result and deviationChange sends it.
        /// </summary>
        private void devAdd(object sender, RoutedEventArgs e)
        {
            m_DevOffset = (int)devSlider.Value;
            m_DevOffset++;
            devSlider.Value = m_DevOffset;
            m_DevOffset = (int)devSlider.Value;
        }

        /// <summary>
        /// Same as devAdd, stepping down by one.
        /// </summary>
        private void devMinus(object sender, RoutedEventArgs e)
        {
            m_DevOffset = (int)devSlider.Value;
            m_DevOffset--;
            devSlider.Value = m_DevOffset;
            m_DevOffset = (int)devSlider.Value;
        }

        /// <summary>
        /// Becomes true after 28 ticks of holding. Both offset buttons share it and longPressedCnt,
        /// and each release clears both.
        /// </summary>
        private bool startLongPressed = false;
        private int longPressedCnt = 0;
        /// <summary>
        /// Starts a hold; timeCycle counts the ticks.
        /// </summary>
        private void devAddBtnDown(object sender, MouseButtonEventArgs e) { 
            devAddPressed = true; 
            longPressedCnt = 0;
        }

        /// <summary>
        /// Release ends repeating and resets the count.
        /// </summary>
        private void devAddBtnUp(object sender, MouseButtonEventArgs e) {
            devAddPressed = false;
            startLongPressed = false;
            longPressedCnt = 0;
        }

        /// <summary>
        /// Starts a hold on the minus button; timeCycle counts the ticks.
        /// </summary>
        private void devMinusBtnDown(object sender, MouseButtonEventArgs e)
        { 
            devMinusPressed = true;
            longPressedCnt = 0;
        }

        /// <summary>
        /// Release ends repeating and resets the count.
        /// </summary>
        private void devMinusBtnUp(object sender, MouseButtonEventArgs e)
        {
            devMinusPressed = false;
            startLongPressed = false;
            longPressedCnt = 0;
        }

        /// <summary>
        /// Newer firmware gets an angle range up to MAX_POS (1500) and enabled power and colour
        /// sliders. Older firmware gets 1000 and disabled sliders. The minimum slider's Maximum
        /// sits one below, matching the one-step gap the angle handlers keep. Lowering a Maximum
        /// below a slider's Value coerces the value down and raises its change handler, so
        /// m_AngelMax 1500 becomes 1000.
        /// </summary>
        private void updateViewByServoVersion()
        {
            if(MainWindow.versionID >= MainWindow.newVersionID)
            {
                maxAngleAdjust.Maximum = MAX_POS;
                minAngleAdjust.Maximum = 1499;
                letSetTitle.Visibility = Visibility.Visible;
                letSetTitle2.Visibility = Visibility.Hidden;
                maxPowerTitle.Visibility = Visibility.Visible;
                maxPowerTitle2.Visibility = Visibility.Hidden;
                maxCurrentPower.IsEnabled = true;
                rSlider.IsEnabled = true;
                gSlider.IsEnabled = true;
                bSlider.IsEnabled = true;
            }
            else
            {
                maxAngleAdjust.Maximum = 1000;
                minAngleAdjust.Maximum = 999;
                letSetTitle.Visibility = Visibility.Hidden;
                letSetTitle2.Visibility = Visibility.Visible;
                maxPowerTitle.Visibility = Visibility.Hidden;
                maxPowerTitle2.Visibility = Visibility.Visible;
                maxCurrentPower.IsEnabled = false;
                rSlider.IsEnabled = false;
                gSlider.IsEnabled = false;
                bSlider.IsEnabled = false;
            }
                
        }
    }
}
