/*
 * Implements a Windows Forms serial-port monitor that reads a numeric sensor stream, shows it as
 * text, a rolling chart, a T90 response time and a respiratory-rate readout, and can send text or
 * hex payloads once or on a timer. The port's DataReceived handler only copies bytes into a locked
 * queue. A 120 ms UI timer drains that queue on the UI thread, appends display text and log lines,
 * and feeds the decoded text into a shared frame buffer. The buffer is parsed first for "z"-tagged
 * 4–6 digit values and then for line-delimited frames. Each accepted value updates the labels, the
 * T90 state machine, the respiratory-rate tracker and the chart series. Chart and status-bar
 * redraws are marked dirty and then throttled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace SerialStudioLike
{
    /// <summary>
    /// Owns the serial port, both timers and all parsing state. Every member except the serial
    /// DataReceived handler runs on the UI thread, so only the receive queue needs a lock.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Created once and reused across open/close cycles; settings are applied from the combo
        /// boxes in OpenSelectedPort just before each Open.
        /// </summary>
        private readonly SerialPort serialPort;
        /// <summary>
        /// Drives FlushReceiveQueue, and under Mono it also polls the port. It is started only
        /// after a successful Open and stopped on close.
        /// </summary>
        private readonly Timer uiTimer;
        private readonly Timer autoSendTimer;
        /// <summary>
        /// Hand-off between the serial event thread, which enqueues, and the UI timer, which
        /// dequeues. It is only touched while queueLock is held.
        /// </summary>
        private readonly Queue<ReceivedChunk> receiveQueue;
        private readonly object queueLock;
        /// <summary>
        /// In-memory RX/TX log lines written out by SaveLogs. They are capped at MaxLogEntries, and
        /// the oldest lines are dropped first.
        /// </summary>
        private readonly List<string> logs;
        /// <summary>
        /// Accumulates decoded text across chunks so a value or line split between two reads can
        /// still be parsed. Consumed text is removed from the front.
        /// </summary>
        private readonly StringBuilder textFrameBuffer;
        private readonly List<T90Sample> t90Samples;
        private readonly RespiratoryRateTracker respiratoryRateTracker;

        private long rxCount;
        private long txCount;
        /// <summary>
        /// Running X coordinate for chart points. It keeps increasing past maxChartPoints so the X
        /// axis can scroll, and it returns to zero only in ResetChartOnly.
        /// </summary>
        private int sampleIndex;
        private int maxChartPoints;
        /// <summary>
        /// Number of trailing characters kept when the buffer holds no complete value or line,
        /// enough to hold a partially received "z=123456" style token.
        /// </summary>
        private const int BufferedValueTailLength = 16;
        /// <summary>
        /// Last value seen by the T90 logic. Each new value is compared against it to detect a step
        /// change; it is null until the first value arrives.
        /// </summary>
        private double? previousNumericValue;
        /// <summary>
        /// Timestamp of the chunk currently being parsed. Every value extracted during that chunk's
        /// processing is stamped with it, including leftovers carried in the buffer from earlier
        /// chunks.
        /// </summary>
        private DateTime valueReceivedTime;

        private ComboBox portCombo;
        private ComboBox baudCombo;
        private ComboBox dataBitsCombo;
        private ComboBox stopBitsCombo;
        private ComboBox parityCombo;
        private ComboBox newlineCombo;
        private Button refreshButton;
        private Button openButton;
        private Button closeButton;
        private Button sendButton;
        private Button stopAutoSendButton;
        private Button saveLogButton;
        private Button clearRxButton;
        private Button clearTxButton;
        private Button resetChartButton;
        private Button applyPointCountButton;
        private CheckBox dtrCheck;
        private CheckBox rtsCheck;
        private CheckBox hexDisplayCheck;
        private CheckBox timestampCheck;
        private CheckBox autoScrollCheck;
        private CheckBox extractValueCheck;
        private CheckBox autoScaleCheck;
        private CheckBox hexSendCheck;
        private CheckBox appendNewlineCheck;
        private CheckBox autoSendCheck;
        private CheckBox rrEnabledCheck;
        private TextBox receiveBox;
        private TextBox sendBox;
        private Label statsLabel;
        private Label currentValueLabel;
        private Label t90ValueLabel;
        private Label latestFrameLabel;
        private Label respRateValueLabel;
        private Label breathStateLabel;
        private ListBox frameList;
        private NumericUpDown intervalBox;
        private NumericUpDown pointCountBox;
        private NumericUpDown rrMinAmplitudeBox;
        private NumericUpDown rrMinIntervalBox;
        private NumericUpDown rrWindowBox;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel statusLabel;
        private Chart chart;
        private Series chartSeries;

        /// <summary>
        /// T90 state: whether a step response is being timed, its direction (+1 rising, -1
        /// falling), the pre-step baseline, the furthest value reached so far, the time of the step
        /// sample and the count of consecutive samples near that extreme.
        /// </summary>
        private bool t90Tracking;
        private int t90Direction;
        private double t90BaselineValue;
        private double t90ExtremeValue;
        private DateTime t90StartTime;
        private int t90StableCount;

        /// <summary>
        /// Set when the chart or status text needs repainting. FlushPendingUiUpdates clears them,
        /// at most once per refresh interval unless forced.
        /// </summary>
        private bool chartDirty;
        private bool statsDirty;
        private DateTime lastChartRefreshUtc;
        private DateTime lastStatsRefreshUtc;
        private string t90DisplayText;

        private const int MaxFrameListItems = 300;
        private const int MaxFrameTextLength = 160;
        private const int MaxReceiveTextChars = 120000;
        private const int ReceiveTrimTargetChars = 90000;
        private const int MaxLogEntries = 5000;
        /// <summary>
        /// Upper bound on values parsed per received chunk, shared between the z-value pass and the
        /// line-frame pass, so a large burst cannot stall the UI thread in one tick.
        /// </summary>
        private const int MaxParsedValuesPerFlush = 120;
        /// <summary>
        /// A step counts as a T90 event when it is at least the larger of 80 units or 8% of the
        /// previous value. A plateau is "stable" within the larger of 20 units or 5% of the
        /// extreme, held for 5 samples.
        /// </summary>
        private const double T90MinJumpAbsolute = 80;
        private const double T90MinJumpRelative = 0.08d;
        private const int T90StableSampleCount = 5;
        private const double T90StableToleranceAbsolute = 20;
        private const double T90StableToleranceRatio = 0.05d;
        private static readonly TimeSpan ChartRefreshInterval = TimeSpan.FromMilliseconds(180);
        private static readonly TimeSpan StatsRefreshInterval = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Matches "z" or "Z", optional spaces, an optional ':' or '=', optional spaces, then 4–6
        /// digits not followed by another digit. For example "Z=01234\r\n" yields "01234", while
        /// "z1234567" has no match at that z because the lookahead rejects every shorter digit run.
        /// </summary>
        private static readonly Regex zValueRegex = new Regex(
            @"z\s*[:=]?\s*(\d{4,6})(?!\d)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Field setup must precede BuildUi, because the chart axis reads maxChartPoints there.
        /// BuildUi must run before ConfigureTimers, RefreshPorts and UpdateStats, because those
        /// read intervalBox, portCombo and the labels.
        /// </summary>
        public MainForm()
        {
            serialPort = new SerialPort();
            uiTimer = new Timer();
            autoSendTimer = new Timer();
            receiveQueue = new Queue<ReceivedChunk>();
            queueLock = new object();
            logs = new List<string>();
            textFrameBuffer = new StringBuilder();
            t90Samples = new List<T90Sample>();
            respiratoryRateTracker = new RespiratoryRateTracker();
            maxChartPoints = 3000;
            t90DisplayText = "--";

            SuspendLayout();
            Text = "快速响应版二氧化碳传感器数据监控";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(1360, 820);
            ClientSize = new Size(1560, 920);

            BuildUi();
            ConfigureSerial();
            ConfigureTimers();
            RefreshPorts();
            UpdateStats();

            FormClosing += OnFormClosing;
            ResumeLayout(false);
        }

        /// <summary>
        /// Builds the whole control tree in code. It has a top settings strip with a status line, a
        /// 78/22 split main table with chart, receive box and send area on the left, metrics,
        /// respiratory-rate settings and a recent-frame list on the right, and a status strip at
        /// the bottom.
        /// </summary>
        private void BuildUi()
        {
            // Row 0 sizes to the wrapping settings bar, and row 1 takes all remaining height for
            // the main table.
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.RowCount = 2;
            root.ColumnCount = 1;
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);

            Panel topPanel = new Panel();
            topPanel.Dock = DockStyle.Fill;
            topPanel.Padding = new Padding(10, 10, 10, 4);
            topPanel.AutoSize = true;
            root.Controls.Add(topPanel, 0, 0);

            // Wraps the port settings, toggles and buttons onto several lines as the window
            // narrows. AutoSize lets the top row grow to fit them.
            FlowLayoutPanel topFlow = new FlowLayoutPanel();
            topFlow.Dock = DockStyle.Top;
            topFlow.WrapContents = true;
            topFlow.AutoSize = true;
            topFlow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            topFlow.Margin = new Padding(0);
            topPanel.Controls.Add(topFlow);

            topFlow.Controls.Add(NewLabel("端口"));
            portCombo = NewComboBox(110);
            topFlow.Controls.Add(portCombo);

            topFlow.Controls.Add(NewLabel("波特率"));
            baudCombo = NewComboBox(96);
            baudCombo.Items.AddRange(new object[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200", "230400", "460800", "921600" });
            baudCombo.Text = "115200";
            topFlow.Controls.Add(baudCombo);

            topFlow.Controls.Add(NewLabel("数据位"));
            dataBitsCombo = NewComboBox(64);
            dataBitsCombo.Items.AddRange(new object[] { "5", "6", "7", "8" });
            dataBitsCombo.Text = "8";
            topFlow.Controls.Add(dataBitsCombo);

            topFlow.Controls.Add(NewLabel("停止位"));
            stopBitsCombo = NewComboBox(96);
            stopBitsCombo.Items.AddRange(new object[] { "One", "OnePointFive", "Two" });
            stopBitsCombo.Text = "One";
            topFlow.Controls.Add(stopBitsCombo);

            topFlow.Controls.Add(NewLabel("校验位"));
            parityCombo = NewComboBox(90);
            parityCombo.Items.AddRange(new object[] { "None", "Odd", "Even", "Mark", "Space" });
            parityCombo.Text = "None";
            topFlow.Controls.Add(parityCombo);

            refreshButton = NewButton("刷新端口", 92, delegate { RefreshPorts(); });
            openButton = NewButton("打开串口", 92, delegate { OpenSelectedPort(); });
            closeButton = NewButton("关闭串口", 92, delegate { CloseCurrentPort(); });
            topFlow.Controls.Add(refreshButton);
            topFlow.Controls.Add(openButton);
            topFlow.Controls.Add(closeButton);

            // DTR and RTS changes are pushed to the port immediately only while it is open.
            // Otherwise they are applied at the next OpenSelectedPort.
            dtrCheck = NewCheckBox("DTR", false);
            dtrCheck.CheckedChanged += delegate
            {
                if (serialPort.IsOpen)
                {
                    serialPort.DtrEnable = dtrCheck.Checked;
                }
            };
            topFlow.Controls.Add(dtrCheck);

            rtsCheck = NewCheckBox("RTS", false);
            rtsCheck.CheckedChanged += delegate
            {
                if (serialPort.IsOpen)
                {
                    serialPort.RtsEnable = rtsCheck.Checked;
                }
            };
            topFlow.Controls.Add(rtsCheck);

            hexDisplayCheck = NewCheckBox("HEX显示", false);
            topFlow.Controls.Add(hexDisplayCheck);

            timestampCheck = NewCheckBox("时间戳", true);
            topFlow.Controls.Add(timestampCheck);

            autoScrollCheck = NewCheckBox("自动滚动", true);
            topFlow.Controls.Add(autoScrollCheck);

            // When unchecked, FlushReceiveQueue stops feeding the frame buffer, so no values reach
            // the labels, T90, respiratory rate or chart, but raw text is still displayed and
            // logged.
            extractValueCheck = NewCheckBox("提取当前值", true);
            topFlow.Controls.Add(extractValueCheck);

            autoScaleCheck = NewCheckBox("自动缩放", true);
            topFlow.Controls.Add(autoScaleCheck);

            topFlow.Controls.Add(NewLabel("换行"));
            newlineCombo = NewComboBox(70);
            newlineCombo.Items.AddRange(new object[] { "无", "CR", "LF", "CRLF" });
            newlineCombo.Text = "CRLF";
            topFlow.Controls.Add(newlineCombo);

            topFlow.Controls.Add(NewLabel("采样点数"));
            // Chart point limit picked here only takes effect when the apply button calls
            // ApplyPointCountSetting; its range 100–20000 bounds maxChartPoints.
            pointCountBox = new NumericUpDown();
            pointCountBox.Width = 90;
            pointCountBox.Minimum = 100;
            pointCountBox.Maximum = 20000;
            pointCountBox.Value = 3000;
            pointCountBox.Margin = new Padding(3, 8, 3, 3);
            topFlow.Controls.Add(pointCountBox);

            applyPointCountButton = NewButton("应用", 72, delegate { ApplyPointCountSetting(); });
            resetChartButton = NewButton("重置曲线", 88, delegate { ResetChartOnly(); });
            saveLogButton = NewButton("保存日志", 88, delegate { SaveLogs(); });
            clearRxButton = NewButton("清空接收", 88, delegate { ClearReceive(); });
            clearTxButton = NewButton("清空发送", 88, delegate { sendBox.Clear(); });
            topFlow.Controls.Add(applyPointCountButton);
            topFlow.Controls.Add(resetChartButton);
            topFlow.Controls.Add(saveLogButton);
            topFlow.Controls.Add(clearRxButton);
            topFlow.Controls.Add(clearTxButton);

            // Docked to the top and then brought to the front, so it is laid out after the button
            // flow and sits beneath it.
            statsLabel = new Label();
            statsLabel.Dock = DockStyle.Top;
            statsLabel.AutoSize = false;
            statsLabel.Height = 26;
            statsLabel.Padding = new Padding(4, 6, 0, 0);
            statsLabel.Text = "状态: 未连接 | 接收: 0 字节 | 发送: 0 字节 | 当前值: -- | T90: -- | RR: --";
            topPanel.Controls.Add(statsLabel);
            statsLabel.BringToFront();

            TableLayoutPanel mainTable = new TableLayoutPanel();
            mainTable.Dock = DockStyle.Fill;
            mainTable.ColumnCount = 2;
            mainTable.RowCount = 2;
            mainTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 78));
            mainTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22));
            mainTable.RowStyles.Add(new RowStyle(SizeType.Percent, 56));
            mainTable.RowStyles.Add(new RowStyle(SizeType.Percent, 44));
            root.Controls.Add(mainTable, 0, 1);

            GroupBox chartGroup = new GroupBox();
            chartGroup.Text = "实时曲线";
            chartGroup.Dock = DockStyle.Fill;
            chartGroup.Padding = new Padding(10);
            mainTable.Controls.Add(chartGroup, 0, 0);

            // X axis starts at 1..maxChartPoints so the first points fill from the left.
            // RefreshChartUi scrolls it once sampleIndex exceeds the limit.
            chart = new Chart();
            chart.Dock = DockStyle.Fill;
            ChartArea area = new ChartArea("MainArea");
            area.AxisX.Minimum = 1;
            area.AxisX.Maximum = maxChartPoints;
            area.AxisX.MajorGrid.LineColor = Color.Gainsboro;
            area.AxisY.MajorGrid.LineColor = Color.Gainsboro;
            area.BackColor = Color.WhiteSmoke;
            chart.ChartAreas.Add(area);

            chartSeries = new Series("CO2");
            chartSeries.ChartType = SeriesChartType.FastLine;
            chartSeries.BorderWidth = 2;
            chartSeries.Color = Color.FromArgb(10, 102, 194);
            chartSeries.ChartArea = "MainArea";
            chart.Series.Add(chartSeries);
            chartGroup.Controls.Add(chart);

            TableLayoutPanel leftLower = new TableLayoutPanel();
            leftLower.Dock = DockStyle.Fill;
            leftLower.ColumnCount = 1;
            leftLower.RowCount = 2;
            leftLower.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
            leftLower.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
            mainTable.Controls.Add(leftLower, 0, 1);

            GroupBox rxGroup = new GroupBox();
            rxGroup.Text = "在线接收";
            rxGroup.Dock = DockStyle.Fill;
            rxGroup.Padding = new Padding(10);
            leftLower.Controls.Add(rxGroup, 0, 0);

            receiveBox = new TextBox();
            receiveBox.Dock = DockStyle.Fill;
            receiveBox.Multiline = true;
            receiveBox.ScrollBars = ScrollBars.Both;
            receiveBox.ReadOnly = true;
            receiveBox.Font = new Font("Consolas", 9F, FontStyle.Regular, GraphicsUnit.Point);
            rxGroup.Controls.Add(receiveBox);

            GroupBox txGroup = new GroupBox();
            txGroup.Text = "发送区";
            txGroup.Dock = DockStyle.Fill;
            txGroup.Padding = new Padding(10);
            leftLower.Controls.Add(txGroup, 0, 1);

            TableLayoutPanel sendLayout = new TableLayoutPanel();
            sendLayout.Dock = DockStyle.Fill;
            sendLayout.ColumnCount = 1;
            sendLayout.RowCount = 2;
            sendLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            sendLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            txGroup.Controls.Add(sendLayout);

            sendBox = new TextBox();
            sendBox.Dock = DockStyle.Fill;
            sendBox.Multiline = true;
            sendBox.ScrollBars = ScrollBars.Vertical;
            sendBox.Font = new Font("Consolas", 9F, FontStyle.Regular, GraphicsUnit.Point);
            sendLayout.Controls.Add(sendBox, 0, 0);

            FlowLayoutPanel sendOptions = new FlowLayoutPanel();
            sendOptions.Dock = DockStyle.Fill;
            sendOptions.AutoSize = true;
            sendOptions.WrapContents = true;
            sendLayout.Controls.Add(sendOptions, 0, 1);

            hexSendCheck = NewCheckBox("HEX发送", false);
            appendNewlineCheck = NewCheckBox("发送时追加换行", false);
            autoSendCheck = NewCheckBox("循环发送", false);
            autoSendCheck.CheckedChanged += delegate { ToggleAutoSend(); };
            sendOptions.Controls.Add(hexSendCheck);
            sendOptions.Controls.Add(appendNewlineCheck);
            sendOptions.Controls.Add(autoSendCheck);
            sendOptions.Controls.Add(NewLabel("间隔(ms)"));

            intervalBox = new NumericUpDown();
            intervalBox.Width = 90;
            intervalBox.Minimum = 50;
            intervalBox.Maximum = 600000;
            intervalBox.Value = 1000;
            intervalBox.Margin = new Padding(3, 8, 3, 3);
            // Changes take effect on the running auto-send timer immediately, without restarting
            // it.
            intervalBox.ValueChanged += delegate { autoSendTimer.Interval = (int)intervalBox.Value; };
            sendOptions.Controls.Add(intervalBox);

            sendButton = NewButton("发送一次", 88, delegate { SendCurrentPayload(); });
            // Unchecking the box already fires CheckedChanged and stops the timer. The explicit
            // ToggleAutoSend call also covers the case where the box was already unchecked.
            stopAutoSendButton = NewButton("停止循环", 88, delegate
            {
                autoSendCheck.Checked = false;
                ToggleAutoSend();
            });
            sendOptions.Controls.Add(sendButton);
            sendOptions.Controls.Add(stopAutoSendButton);

            TableLayoutPanel rightSide = new TableLayoutPanel();
            rightSide.Dock = DockStyle.Fill;
            rightSide.ColumnCount = 1;
            rightSide.RowCount = 3;
            rightSide.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rightSide.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rightSide.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            mainTable.Controls.Add(rightSide, 1, 0);
            // The right-hand column spans both rows so metrics, settings and the frame list run
            // the full height beside the chart and text areas.
            mainTable.SetRowSpan(rightSide, 2);

            Panel metricsPanel = new Panel();
            metricsPanel.Dock = DockStyle.Top;
            metricsPanel.Padding = new Padding(12);
            metricsPanel.Height = 176;
            rightSide.Controls.Add(metricsPanel, 0, 0);

            metricsPanel.Controls.Add(NewMetricCaption("当前值", 0));
            // Value label is the only metric without a preset position in its factory, so its
            // location is set here below the caption.
            currentValueLabel = NewMetricValue("--", 24);
            currentValueLabel.Location = new Point(12, 20);
            metricsPanel.Controls.Add(currentValueLabel);

            t90ValueLabel = NewMetricPlain("T90: --", 62);
            metricsPanel.Controls.Add(t90ValueLabel);

            respRateValueLabel = NewMetricPlain("呼吸频率: -- 次/分", 90);
            metricsPanel.Controls.Add(respRateValueLabel);

            breathStateLabel = NewMetricPlain("呼吸状态: 等待数据", 118);
            metricsPanel.Controls.Add(breathStateLabel);

            latestFrameLabel = NewMetricPlain("最新数据: --", 146);
            metricsPanel.Controls.Add(latestFrameLabel);

            GroupBox rrGroup = new GroupBox();
            rrGroup.Text = "呼吸频率检测";
            rrGroup.Dock = DockStyle.Top;
            rrGroup.Height = 152;
            rrGroup.Padding = new Padding(10);
            rightSide.Controls.Add(rrGroup, 0, 1);

            TableLayoutPanel rrLayout = new TableLayoutPanel();
            rrLayout.Dock = DockStyle.Fill;
            rrLayout.ColumnCount = 2;
            rrLayout.RowCount = 4;
            rrLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            rrLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            rrLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rrLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rrLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rrLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rrGroup.Controls.Add(rrLayout);

            rrEnabledCheck = NewCheckBox("启用呼吸频率检测", true);
            rrLayout.Controls.Add(rrEnabledCheck, 0, 0);
            rrLayout.SetColumnSpan(rrEnabledCheck, 2);

            rrLayout.Controls.Add(NewLabel("最小幅度"), 0, 1);
            // Respiratory-rate parameters are read on every sample in AppendExtractedValue, so
            // edits apply to the next value without any apply step.
            rrMinAmplitudeBox = NewNumeric(120, 10, 200000, 96);
            rrLayout.Controls.Add(rrMinAmplitudeBox, 1, 1);

            rrLayout.Controls.Add(NewLabel("最短间隔(ms)"), 0, 2);
            rrMinIntervalBox = NewNumeric(800, 200, 10000, 96);
            rrLayout.Controls.Add(rrMinIntervalBox, 1, 2);

            rrLayout.Controls.Add(NewLabel("统计窗口(s)"), 0, 3);
            rrWindowBox = NewNumeric(20, 5, 60, 96);
            rrLayout.Controls.Add(rrWindowBox, 1, 3);

            GroupBox frameGroup = new GroupBox();
            frameGroup.Text = "最近帧";
            frameGroup.Dock = DockStyle.Fill;
            frameGroup.Padding = new Padding(10);
            rightSide.Controls.Add(frameGroup, 0, 2);

            frameList = new ListBox();
            frameList.Dock = DockStyle.Fill;
            frameList.HorizontalScrollbar = true;
            frameGroup.Controls.Add(frameList);

            statusStrip = new StatusStrip();
            statusLabel = new ToolStripStatusLabel("未连接");
            statusStrip.Items.Add(statusLabel);
            // Added to the root table after its two declared rows, so the table places it in an
            // extra row below the main area.
            root.Controls.Add(statusStrip, 0, 2);
            statusStrip.BringToFront();
        }

        /// <summary>
        /// Sets initial port defaults and subscribes the receive handler once. Baud, data bits,
        /// stop bits and parity are overwritten from the UI on each open, but the ASCII encoding
        /// persists, so bytes above 0x7F decode as '?'.
        /// </summary>
        private void ConfigureSerial()
        {
            serialPort.BaudRate = 9600;
            serialPort.DataBits = 8;
            serialPort.StopBits = StopBits.One;
            serialPort.Parity = Parity.None;
            serialPort.Encoding = Encoding.ASCII;
            serialPort.DataReceived += SerialPortOnDataReceived;
        }

        /// <summary>
        /// The UI timer is the only path that moves received data to the screen. The auto-send
        /// timer's interval is seeded from intervalBox, which BuildUi must already have created.
        /// </summary>
        private void ConfigureTimers()
        {
            uiTimer.Interval = 120;
            // When running under Mono, each tick also calls the receive handler directly to poll
            // the port, so data is read even if the DataReceived event is not raised. It is
            // subscribed first, so bytes read by the poll are flushed in the same tick.
            if (Type.GetType("Mono.Runtime") != null)
            {
                uiTimer.Tick += delegate { SerialPortOnDataReceived(serialPort, null); };
            }
            uiTimer.Tick += delegate { FlushReceiveQueue(); };

            autoSendTimer.Interval = (int)intervalBox.Value;
            autoSendTimer.Tick += delegate
            {
                if (autoSendCheck.Checked)
                {
                    SendCurrentPayload();
                }
            };
        }

        /// <summary>
        /// Rebuilds the port list in case-insensitive order, keeps the previous selection if that
        /// port still exists, otherwise picks the first port, and falls back to "COM1" text when
        /// none are found.
        /// </summary>
        private void RefreshPorts()
        {
            string previous = portCombo.Text;
            string[] ports = SerialPort.GetPortNames();
            Array.Sort(ports, StringComparer.OrdinalIgnoreCase);
            portCombo.Items.Clear();
            portCombo.Items.AddRange(ports);

            if (!string.IsNullOrWhiteSpace(previous) && ports.Contains(previous))
            {
                portCombo.Text = previous;
            }
            else if (ports.Length > 0)
            {
                portCombo.Text = ports[0];
            }
            else
            {
                portCombo.Text = "COM1";
            }
        }

        /// <summary>
        /// Ignores the call if the port is already open. Any failure, from port access, an
        /// out-of-range setting or an Enum.Parse error, is shown in a message box and the port
        /// stays closed.
        /// </summary>
        private void OpenSelectedPort()
        {
            if (serialPort.IsOpen)
            {
                return;
            }

            try
            {
                serialPort.PortName = portCombo.Text.Trim();
                // Unparsable numeric text falls back to 115200 baud or 8 data bits rather than
                // failing.
                serialPort.BaudRate = ParseOrDefault(baudCombo.Text, 115200);
                serialPort.DataBits = ParseOrDefault(dataBitsCombo.Text, 8);
                serialPort.StopBits = (StopBits)Enum.Parse(typeof(StopBits), stopBitsCombo.Text, true);
                serialPort.Parity = (Parity)Enum.Parse(typeof(Parity), parityCombo.Text, true);
                serialPort.DtrEnable = dtrCheck.Checked;
                serialPort.RtsEnable = rtsCheck.Checked;
                // SerialPort.NewLine rejects an empty string, so the "none" choice leaves the
                // previous NewLine value in place.
                if (GetNewlineText().Length > 0)
                {
                    serialPort.NewLine = GetNewlineText();
                }
                serialPort.Open();
                // Started only after Open succeeds, so a failed open never leaves the flush timer
                // running.
                uiTimer.Start();
                SetStatus("已连接: " + serialPort.PortName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "打开串口失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatus("打开失败");
            }

            UpdateStats();
        }

        /// <summary>
        /// Stops both timers before closing so no tick touches the port mid-close. Chunks still
        /// queued at that moment stay in the queue and are flushed after the next successful open.
        /// </summary>
        private void CloseCurrentPort()
        {
            try
            {
                autoSendTimer.Stop();
                uiTimer.Stop();
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }
                SetStatus("已断开");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "关闭串口失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            UpdateStats();
        }

        /// <summary>
        /// Runs on the port's event thread (or on the UI thread via the Mono poll, where e is null
        /// and unused). It only reads bytes and enqueues them with a local timestamp; all UI work
        /// is deferred to FlushReceiveQueue. Exceptions, such as a read racing with Close, are
        /// swallowed.
        /// </summary>
        private void SerialPortOnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                int count = serialPort.BytesToRead;
                if (count <= 0)
                {
                    return;
                }

                byte[] buffer = new byte[count];
                // Read can return fewer bytes than BytesToRead reported, so the buffer is shrunk
                // to the actual count rather than carrying trailing zeros.
                int read = serialPort.Read(buffer, 0, count);
                if (read < count)
                {
                    Array.Resize(ref buffer, read);
                }

                lock (queueLock)
                {
                    receiveQueue.Enqueue(new ReceivedChunk(buffer, DateTime.Now));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Swaps every queued chunk out under the lock, then processes them without holding it so
        /// the serial thread is never blocked by UI work. Display text is batched into one builder
        /// and appended to the text box once per flush.
        /// </summary>
        private void FlushReceiveQueue()
        {
            List<ReceivedChunk> chunks = null;

            lock (queueLock)
            {
                if (receiveQueue.Count > 0)
                {
                    chunks = new List<ReceivedChunk>(receiveQueue.Count);
                    while (receiveQueue.Count > 0)
                    {
                        chunks.Add(receiveQueue.Dequeue());
                    }
                }
            }

            if (chunks == null || chunks.Count == 0)
            {
                return;
            }

            StringBuilder receiveBuilder = new StringBuilder();
            foreach (ReceivedChunk chunk in chunks)
            {
                rxCount += chunk.Bytes.Length;
                // Parsing always uses the decoded text, even when HEX display is on. The hex form
                // only affects what is shown and logged.
                string text = serialPort.Encoding.GetString(chunk.Bytes);
                string displayText = hexDisplayCheck.Checked ? BytesToHex(chunk.Bytes) : text;
                AppendReceiveText(receiveBuilder, displayText, chunk.Time);
                logs.Add(BuildLogLine("RX", displayText, chunk.Time));

                if (extractValueCheck.Checked)
                {
                    textFrameBuffer.Append(text);
                    // Values parsed during this chunk, including any left in the buffer from
                    // earlier chunks, are timestamped with this chunk's arrival time for T90 and
                    // respiratory rate.
                    valueReceivedTime = chunk.Time;
                    // The z-tag pass runs first. Only budget it leaves unused goes to the
                    // line-frame pass; for example, 100 z-values leaves room for 20 frames.
                    int processed = ProcessBufferedZValues();
                    if (processed < MaxParsedValuesPerFlush)
                    {
                        ProcessBufferedFrames(MaxParsedValuesPerFlush - processed);
                    }
                }
            }

            AppendReceiveText(receiveBuilder);
            TrimLogs();
            statsDirty = true;
            FlushPendingUiUpdates(false);
        }

        /// <summary>
        /// Pulls complete lines (ending at the first CR or LF) off the front of the buffer and
        /// parses each through UpdateValueFromText, stopping at the budget or when no terminator
        /// remains. Empty lines, such as the LF after a CR, are consumed without using budget.
        /// Example: "123\r\n456" yields "123", leaves "\n456", then skips the empty line and stops
        /// with "456" buffered.
        /// </summary>
        private int ProcessBufferedFrames(int remainingBudget)
        {
            int processed = 0;
            while (processed < remainingBudget)
            {
                int sep = FindFrameEnd(textFrameBuffer);
                if (sep < 0)
                {
                    // Without any line end, the buffer is cut to its last 6 characters once it
                    // passes 2048, so unterminated input cannot grow it without bound.
                    if (textFrameBuffer.Length > 2048)
                    {
                        textFrameBuffer.Remove(0, textFrameBuffer.Length - 6);
                    }
                    break;
                }

                string frame = textFrameBuffer.ToString(0, sep).Trim();
                textFrameBuffer.Remove(0, sep + 1);
                if (frame.Length == 0)
                {
                    continue;
                }

                UpdateValueFromText(frame);
                processed++;
            }
            return processed;
        }

        /// <summary>
        /// Handles the buffer in two modes. With no ASCII letters present it behaves like the line
        /// pass. Otherwise it repeatedly extracts the first z-tagged value and drops everything up
        /// to the end of its digits. Example: "z=1234,z=5678\r\n" yields 1234 (removing "z=1234"),
        /// then 5678 from ",z=5678", leaving "\r\n" for the letterless branch.
        /// </summary>
        private int ProcessBufferedZValues()
        {
            int processed = 0;
            while (processed < MaxParsedValuesPerFlush)
            {
                // Letters anywhere in the buffer, even in an unrelated later line, switch to
                // z-scanning, so plain numeric lines mixed with lettered text are parsed by the
                // frame pass afterward instead.
                if (!ContainsAsciiLetter(textFrameBuffer))
                {
                    int sep = FindFrameEnd(textFrameBuffer);
                    if (sep < 0)
                    {
                        if (textFrameBuffer.Length > BufferedValueTailLength)
                        {
                            textFrameBuffer.Remove(0, textFrameBuffer.Length - BufferedValueTailLength);
                        }
                        break;
                    }

                    string frame = textFrameBuffer.ToString(0, sep).Trim();
                    textFrameBuffer.Remove(0, sep + 1);
                    if (frame.Length > 0)
                    {
                        UpdateValueFromText(frame);
                        processed++;
                    }
                    continue;
                }

                string currentZValue;
                int consumeLength;
                if (!TryExtractZValueFromBuffer(textFrameBuffer, out currentZValue, out consumeLength))
                {
                    // No z-value could be completed. The buffer is shortened to its tail only when
                    // no line end is present; with a line end it is left for
                    // ProcessBufferedFrames, which records the lettered line as a recent frame.
                    if (FindFrameEnd(textFrameBuffer) < 0 && textFrameBuffer.Length > BufferedValueTailLength)
                    {
                        textFrameBuffer.Remove(0, textFrameBuffer.Length - BufferedValueTailLength);
                    }
                    break;
                }

                AppendExtractedValue(currentZValue);
                // consumeLength counts from the buffer start, so any text before the matched "z"
                // is discarded along with the value.
                textFrameBuffer.Remove(0, consumeLength);
                processed++;
            }
            return processed;
        }

        /// <summary>
        /// Classifies one line. A z-tagged value wins. Otherwise any ASCII letter makes it a
        /// display-only frame, and a letterless line is split on spaces and tabs with every
        /// all-digit token taken as a value. For example "412 415\t420" appends three values and is
        /// also listed as a frame, while "-12" or "1.5" are rejected because '-' and '.' are not
        /// digits.
        /// </summary>
        private void UpdateValueFromText(string text)
        {
            string currentZValue;
            if (TryExtractZValueFromText(text, out currentZValue))
            {
                AppendExtractedValue(currentZValue);
                return;
            }

            if (ContainsAsciiLetter(text))
            {
                AddRecentFrame(text);
                return;
            }

            string[] tokens = text.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string token in tokens)
            {
                string numeric;
                if (TryExtractPureNumericValue(token, out numeric))
                {
                    AppendExtractedValue(numeric);
                }
            }

            AddRecentFrame(text);
        }

        /// <summary>
        /// Central sink for every parsed value. It updates the current-value label, T90 and
        /// respiratory-rate state, then adds a chart point and marks chart and stats dirty. Text
        /// that double.TryParse cannot read is ignored without any side effect.
        /// </summary>
        private void AppendExtractedValue(string valueText)
        {
            double numeric;
            if (!double.TryParse(valueText, NumberStyles.Any, CultureInfo.InvariantCulture, out numeric))
            {
                return;
            }

            currentValueLabel.Text = valueText;
            UpdateT90Value(numeric, valueReceivedTime);
            if (rrEnabledCheck.Checked)
            {
                // Thresholds are read from the controls on every sample, so edits take effect
                // immediately. Disabling detection resets the tracker on every value, so
                // re-enabling starts from an empty history.
                respiratoryRateTracker.AddSample(valueReceivedTime, numeric, (double)rrMinAmplitudeBox.Value, (int)rrMinIntervalBox.Value, (int)rrWindowBox.Value);
            }
            else
            {
                respiratoryRateTracker.Reset();
            }
            UpdateRespiratoryRateDisplay();

            sampleIndex++;
            chartSeries.Points.AddXY(sampleIndex, numeric);
            TrimChartPointsToLimit();
            chartDirty = true;
            statsDirty = true;
        }

        /// <summary>
        /// Drops points from the front until the count fits maxChartPoints. X values are not
        /// renumbered, so the remaining points keep their original sampleIndex.
        /// </summary>
        private void TrimChartPointsToLimit()
        {
            while (chartSeries.Points.Count > maxChartPoints)
            {
                chartSeries.Points.RemoveAt(0);
            }
        }

        /// <summary>
        /// Fits the Y axis to the plotted points with 10% padding, never less than 5 units, and
        /// treats a flat trace as 1 unit of range. Example: values 400..600 give range 200, padding
        /// 20, so the axis runs 380..620; all values 500 give range 1, padding 5, so 495..505.
        /// </summary>
        private void UpdateChartAxisRange(ChartArea area)
        {
            if (chartSeries.Points.Count == 0)
            {
                return;
            }

            int visibleStart = Math.Max(0, chartSeries.Points.Count - maxChartPoints);
            double minY = double.MaxValue;
            double maxY = double.MinValue;

            for (int index = visibleStart; index < chartSeries.Points.Count; index++)
            {
                double pointY = chartSeries.Points[index].YValues[0];
                if (pointY < minY)
                {
                    minY = pointY;
                }
                if (pointY > maxY)
                {
                    maxY = pointY;
                }
            }

            if (minY == double.MaxValue || maxY == double.MinValue)
            {
                return;
            }

            double range = Math.Max(1, maxY - minY);
            double padding = Math.Max(5, range * 0.1);
            area.AxisY.Minimum = minY - padding;
            area.AxisY.Maximum = maxY + padding;
        }

        /// <summary>
        /// Clears only the plotted series and its scaling; setting the Y limits to NaN returns them
        /// to automatic. The respiratory-rate history is reset too, but T90 state, counters, logs
        /// and received text are kept.
        /// </summary>
        private void ResetChartOnly()
        {
            chartSeries.Points.Clear();
            sampleIndex = 0;
            chart.ChartAreas["MainArea"].AxisX.Minimum = 1;
            chart.ChartAreas["MainArea"].AxisX.Maximum = maxChartPoints;
            chart.ChartAreas["MainArea"].AxisY.Minimum = double.NaN;
            chart.ChartAreas["MainArea"].AxisY.Maximum = double.NaN;
            respiratoryRateTracker.Reset();
            UpdateRespiratoryRateDisplay();
            chartDirty = true;
            statsDirty = true;
            FlushPendingUiUpdates(true);
        }

        /// <summary>
        /// Applies the new limit immediately, trimming oldest points if the limit shrank, and
        /// forces a redraw so the X window matches at once.
        /// </summary>
        private void ApplyPointCountSetting()
        {
            maxChartPoints = (int)pointCountBox.Value;
            TrimChartPointsToLimit();
            chartDirty = true;
            statsDirty = true;
            FlushPendingUiUpdates(true);
        }

        private void SaveLogs()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*";
                dialog.FileName = "co2_monitor_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".txt";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Writes only the retained log lines, at most MaxLogEntries, as UTF-8, one
                    // tab-separated entry per line.
                    File.WriteAllLines(dialog.FileName, logs, Encoding.UTF8);
                }
            }
        }

        /// <summary>
        /// Also clears the parse buffer, so a partially received value or line is discarded rather
        /// than joined with the next data.
        /// </summary>
        private void ClearReceive()
        {
            receiveBox.Clear();
            textFrameBuffer.Clear();
            frameList.Items.Clear();
            latestFrameLabel.Text = "最新数据: --";
        }

        /// <summary>
        /// Builds the payload from the send box. Hex mode ignores the append-newline option and
        /// logs the normalised hex. Text mode encodes with the port encoding after optionally
        /// appending the selected line ending. An empty payload returns silently without counting
        /// or logging; write or parse errors are shown in a message box.
        /// </summary>
        private void SendCurrentPayload()
        {
            if (!serialPort.IsOpen)
            {
                SetStatus("串口未打开");
                return;
            }

            try
            {
                byte[] payload;
                string displayText;

                if (hexSendCheck.Checked)
                {
                    payload = ParseHex(sendBox.Text);
                    displayText = BytesToHex(payload);
                }
                else
                {
                    displayText = sendBox.Text;
                    if (appendNewlineCheck.Checked)
                    {
                        displayText += GetNewlineText();
                    }
                    payload = serialPort.Encoding.GetBytes(displayText);
                }

                if (payload.Length == 0)
                {
                    return;
                }

                serialPort.Write(payload, 0, payload.Length);
                txCount += payload.Length;
                logs.Add(BuildLogLine("TX", displayText, DateTime.Now));
                TrimLogs();
                statsDirty = true;
                FlushPendingUiUpdates(false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "发送失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Re-reads the interval before starting so the timer always matches the box. Calling it
        /// while already stopped is harmless.
        /// </summary>
        private void ToggleAutoSend()
        {
            autoSendTimer.Interval = (int)intervalBox.Value;
            if (autoSendCheck.Checked)
            {
                autoSendTimer.Start();
            }
            else
            {
                autoSendTimer.Stop();
            }
        }

        /// <summary>
        /// CurrentRate and StateText are read from the tracker after each sample or reset; a null
        /// rate shows as "--".
        /// </summary>
        private void UpdateRespiratoryRateDisplay()
        {
            double? currentRate = respiratoryRateTracker.CurrentRate;
            if (currentRate.HasValue)
            {
                respRateValueLabel.Text = "呼吸频率: " + currentRate.Value.ToString("0.0", CultureInfo.InvariantCulture) + " 次/分";
            }
            else
            {
                respRateValueLabel.Text = "呼吸频率: -- 次/分";
            }

            breathStateLabel.Text = "呼吸状态: " + respiratoryRateTracker.StateText;
        }

        /// <summary>
        /// Rebuilds the one-line summary. The current value is copied from the value label's text,
        /// so it shows exactly what the metric panel shows.
        /// </summary>
        private void UpdateStats()
        {
            string connected = serialPort.IsOpen ? "已连接" : "未连接";
            string resp = respiratoryRateTracker.CurrentRate.HasValue ? respiratoryRateTracker.CurrentRate.Value.ToString("0.0", CultureInfo.InvariantCulture) : "--";
            statsLabel.Text = string.Format(
                CultureInfo.InvariantCulture,
                "状态: {0} | 接收: {1} 字节 | 发送: {2} 字节 | 当前值: {3} | T90: {4} | RR: {5}",
                connected,
                rxCount,
                txCount,
                currentValueLabel.Text,
                t90DisplayText,
                resp);
        }

        /// <summary>
        /// Throttles expensive redraws. The chart refreshes at most every 180 ms and the stats line
        /// at most every 250 ms, and a dirty flag is only cleared when its refresh actually runs,
        /// so pending work is picked up on a later call. force bypasses both intervals.
        /// </summary>
        private void FlushPendingUiUpdates(bool force)
        {
            DateTime now = DateTime.UtcNow;

            if (chartDirty && (force || now - lastChartRefreshUtc >= ChartRefreshInterval))
            {
                RefreshChartUi();
                lastChartRefreshUtc = now;
                chartDirty = false;
            }

            if (statsDirty && (force || now - lastStatsRefreshUtc >= StatsRefreshInterval))
            {
                UpdateStats();
                lastStatsRefreshUtc = now;
                statsDirty = false;
            }
        }

        /// <summary>
        /// Keeps the X window exactly maxChartPoints wide. Example: with sampleIndex 3500 and a
        /// limit of 3000, the axis shows 501..3500; before the limit is reached it stays at
        /// 1..3000.
        /// </summary>
        private void RefreshChartUi()
        {
            ChartArea area = chart.ChartAreas["MainArea"];
            if (sampleIndex > maxChartPoints)
            {
                area.AxisX.Minimum = sampleIndex - maxChartPoints + 1;
                area.AxisX.Maximum = sampleIndex;
            }
            else
            {
                area.AxisX.Minimum = 1;
                area.AxisX.Maximum = maxChartPoints;
            }

            if (autoScaleCheck.Checked)
            {
                UpdateChartAxisRange(area);
            }

            chart.Invalidate();
        }

        /// <summary>
        /// Starts timing when a value jumps from the previous one by at least the jump threshold,
        /// in the same direction as a running measurement or with none running; a same-direction
        /// jump restarts with the previous value as the new baseline. An opposite-direction jump
        /// during tracking is treated as an ordinary sample. Example: previous 400, current 1000
        /// gives delta 600, which is at least 80, so tracking starts rising with baseline 400.
        /// </summary>
        private void UpdateT90Value(double currentValue, DateTime currentTime)
        {
            if (previousNumericValue.HasValue)
            {
                double previousValue = previousNumericValue.Value;
                double delta = currentValue - previousValue;
                if (Math.Abs(delta) >= GetT90JumpThreshold(previousValue))
                {
                    int direction = delta < 0 ? -1 : 1;
                    bool restart = !t90Tracking || direction == t90Direction;
                    if (restart)
                    {
                        StartT90Tracking(previousValue, currentValue, currentTime, direction);
                        previousNumericValue = currentValue;
                        UpdateT90Display();
                        return;
                    }
                }
            }

            if (t90Tracking)
            {
                AppendT90Sample(currentValue, currentTime);
            }

            previousNumericValue = currentValue;
            UpdateT90Display();
        }

        /// <summary>
        /// The jump sample itself is stored as the first sample, so its timestamp is the start time
        /// and it can satisfy the 90% target at zero elapsed time.
        /// </summary>
        private void StartT90Tracking(double baselineValue, double currentValue, DateTime currentTime, int direction)
        {
            t90Tracking = true;
            t90Direction = direction;
            t90BaselineValue = baselineValue;
            t90ExtremeValue = currentValue;
            t90StartTime = currentTime;
            t90StableCount = 0;
            t90DisplayText = "检测中";
            t90Samples.Clear();
            t90Samples.Add(new T90Sample(currentTime, currentValue));
        }

        /// <summary>
        /// Samples that push past the extreme reset the stability count. Samples within tolerance
        /// of the extreme count toward stability, and any others reset it. Example: extreme 2000
        /// gives tolerance max(20, 100) = 100, so values 1900..2000 count. After 5 consecutive
        /// stable samples the measurement is completed.
        /// </summary>
        private void AppendT90Sample(double currentValue, DateTime currentTime)
        {
            t90Samples.Add(new T90Sample(currentTime, currentValue));

            bool extendsExtreme = t90Direction > 0 ? currentValue > t90ExtremeValue : currentValue < t90ExtremeValue;
            if (extendsExtreme)
            {
                t90ExtremeValue = currentValue;
                t90StableCount = 0;
            }
            else
            {
                double tolerance = Math.Max(T90StableToleranceAbsolute, Math.Abs(t90ExtremeValue) * T90StableToleranceRatio);
                if (Math.Abs(currentValue - t90ExtremeValue) <= tolerance)
                {
                    t90StableCount++;
                }
                else
                {
                    t90StableCount = 0;
                }
            }

            if (t90StableCount >= T90StableSampleCount)
            {
                CompleteT90Tracking();
            }
        }

        /// <summary>
        /// Averages the last five samples as the settled plateau. If it is no longer a full jump
        /// away from the baseline, the event is discarded and "--" is shown. Otherwise the target
        /// is baseline plus 90% of the change, and the time of the first sample at or beyond it,
        /// minus the start time, is the T90. Example: baseline 400, plateau 2000, so the target is
        /// 400 + 0.9 × 1600 = 1840.
        /// </summary>
        private void CompleteT90Tracking()
        {
            int samplesToUse = Math.Min(T90StableSampleCount, t90Samples.Count);
            if (samplesToUse <= 0)
            {
                return;
            }

            double sum = 0;
            int startIndex = t90Samples.Count - samplesToUse;
            for (int index = startIndex; index < t90Samples.Count; index++)
            {
                sum += t90Samples[index].Value;
            }

            double averagedStablePlateau = sum / samplesToUse;
            double delta = averagedStablePlateau - t90BaselineValue;
            if (Math.Abs(delta) < GetT90JumpThreshold(t90BaselineValue))
            {
                t90Tracking = false;
                t90DisplayText = "--";
                t90Samples.Clear();
                return;
            }

            double target = t90BaselineValue + delta * 0.9;
            bool reachedTarget = false;
            DateTime reachedTime = t90StartTime;

            for (int i = 0; i < t90Samples.Count; i++)
            {
                double value = t90Samples[i].Value;
                bool reachedAtSample = t90Direction > 0 ? value >= target : value <= target;
                if (reachedAtSample)
                {
                    reachedTime = t90Samples[i].Time;
                    reachedTarget = true;
                    break;
                }
            }

            if (reachedTarget)
            {
                TimeSpan elapsed = reachedTime - t90StartTime;
                // Sample times come from DateTime.Now per chunk, so a clock step backwards could
                // yield a negative span; it is clamped to zero.
                if (elapsed < TimeSpan.Zero)
                {
                    elapsed = TimeSpan.Zero;
                }

                t90DisplayText = FormatT90Text(elapsed);
            }
            else
            {
                t90DisplayText = "未到90%";
            }

            t90Tracking = false;
            t90Samples.Clear();
        }

        private void UpdateT90Display()
        {
            t90ValueLabel.Text = "T90: " + t90DisplayText;
        }

        /// <summary>
        /// Jump threshold is the larger of 80 units or 8% of the reference. Example: 400 gives
        /// max(80, 32) = 80; 2000 gives max(80, 160) = 160.
        /// </summary>
        private static double GetT90JumpThreshold(double baselineValue)
        {
            return Math.Max(T90MinJumpAbsolute, Math.Abs(baselineValue) * T90MinJumpRelative);
        }

        /// <summary>
        /// Sub-second results are shown in whole milliseconds, longer ones in seconds to two
        /// decimals. Example: 850 ms gives "850 ms"; 2345 ms gives "2.35 s".
        /// </summary>
        private static string FormatT90Text(TimeSpan elapsed)
        {
            if (elapsed.TotalMilliseconds < 1000)
            {
                return elapsed.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture) + " ms";
            }

            return elapsed.TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " s";
        }

        /// <summary>
        /// Shows the trimmed frame in the latest-data label and inserts it at the top of the list,
        /// newest first. Frames over 160 characters are cut with "..." appended, and the list is
        /// capped at 300 by removing the oldest entries from the bottom.
        /// </summary>
        private void AddRecentFrame(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            string frame = text.Trim();
            if (frame.Length > MaxFrameTextLength)
            {
                frame = frame.Substring(0, MaxFrameTextLength) + "...";
            }

            latestFrameLabel.Text = "最新数据: " + frame;
            frameList.Items.Insert(0, frame);
            while (frameList.Items.Count > MaxFrameListItems)
            {
                frameList.Items.RemoveAt(frameList.Items.Count - 1);
            }
        }

        /// <summary>
        /// Each chunk gets its own optional timestamp prefix and ends on a new line, so a line
        /// split across two reads appears as two display lines.
        /// </summary>
        private void AppendReceiveText(StringBuilder builder, string text, DateTime timestamp)
        {
            string prefix = timestampCheck.Checked ? "[" + timestamp.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "] " : string.Empty;
            builder.Append(prefix);
            builder.Append(text);

            if (!text.EndsWith(Environment.NewLine, StringComparison.Ordinal))
            {
                builder.Append(Environment.NewLine);
            }
        }

        /// <summary>
        /// Appends the batched text in one call, then trims the box. Scrolling to the end happens
        /// only when auto-scroll is on, so the user can read older text otherwise.
        /// </summary>
        private void AppendReceiveText(StringBuilder builder)
        {
            if (builder == null || builder.Length == 0)
            {
                return;
            }

            receiveBox.AppendText(builder.ToString());
            TrimReceiveBox();
            if (autoScrollCheck.Checked)
            {
                receiveBox.SelectionStart = receiveBox.TextLength;
                receiveBox.ScrollToCaret();
            }
        }

        /// <summary>
        /// Trimming starts only above 120000 characters and then removes enough leading text to
        /// leave 90000. Example: at 121000 characters, the first 31000 are removed. The gap avoids
        /// trimming on every append.
        /// </summary>
        private void TrimReceiveBox()
        {
            int overflow = receiveBox.TextLength - MaxReceiveTextChars;
            if (overflow <= 0)
            {
                return;
            }

            int keepChars = receiveBox.TextLength - ReceiveTrimTargetChars;
            if (keepChars <= 0)
            {
                return;
            }

            receiveBox.Select(0, keepChars);
            receiveBox.SelectedText = string.Empty;
        }

        private void TrimLogs()
        {
            int overflow = logs.Count - MaxLogEntries;
            if (overflow > 0)
            {
                logs.RemoveRange(0, overflow);
            }
        }

        /// <summary>
        /// Carriage returns and line feeds in the payload are written as the two-character
        /// sequences \r and \n, so every log entry stays on one line. Fields are tab-separated
        /// after a millisecond timestamp.
        /// </summary>
        private string BuildLogLine(string direction, string payload, DateTime time)
        {
            string escapedPayload = payload.Replace("\r", "\\r").Replace("\n", "\\n");
            return string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}", time, direction, escapedPayload);
        }

        private void SetStatus(string message)
        {
            statusLabel.Text = message;
        }

        /// <summary>
        /// Maps the combo text to a line ending. The "none" choice, or any unrecognised text, gives
        /// an empty string.
        /// </summary>
        private string GetNewlineText()
        {
            switch (newlineCombo.Text)
            {
                case "CR":
                    return "\r";
                case "LF":
                    return "\n";
                case "CRLF":
                    return "\r\n";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Strips every non-hex character, including separators, so "0A 1B", "0A-1B" and "0a1b" all
        /// give 0x0A 0x1B. An odd digit count is left-padded with '0'; for example "A1B" becomes
        /// 0x0A 0x1B. The 'x' in "0x12" is dropped, leaving "012", which becomes 0x00 0x12.
        /// </summary>
        private static byte[] ParseHex(string text)
        {
            string cleaned = Regex.Replace(text, @"[^0-9A-Fa-f]", string.Empty);
            if (cleaned.Length == 0)
            {
                return new byte[0];
            }

            if ((cleaned.Length & 1) != 0)
            {
                cleaned = "0" + cleaned;
            }

            byte[] bytes = new byte[cleaned.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = byte.Parse(cleaned.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return bytes;
        }

        /// <summary>
        /// Formats as uppercase two-digit pairs separated by single spaces, for example { 0x0A,
        /// 0xFF } gives "0A FF"; an empty array gives an empty string.
        /// </summary>
        private static string BytesToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 3);
            for (int i = 0; i < bytes.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(' ');
                }
                sb.Append(bytes[i].ToString("X2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Accepts a token only if every character is a digit, with no sign, decimal point or
        /// exponent.
        /// </summary>
        private static bool TryExtractPureNumericValue(string token, out string numeric)
        {
            string trimmed = token.Trim();
            if (trimmed.Length == 0)
            {
                numeric = string.Empty;
                return false;
            }

            for (int i = 0; i < trimmed.Length; i++)
            {
                if (!char.IsDigit(trimmed[i]))
                {
                    numeric = string.Empty;
                    return false;
                }
            }

            numeric = trimmed;
            return true;
        }

        private static bool TryExtractZValueFromText(string text, out string numericValue)
        {
            Match match = zValueRegex.Match(text);
            if (match.Success)
            {
                numericValue = match.Groups[1].Value;
                return true;
            }

            numericValue = string.Empty;
            return false;
        }

        /// <summary>
        /// Scans every 'z'/'Z' in order with the same grammar as zValueRegex, except that a value
        /// ending at the buffer's end is not accepted, because more digits may still arrive.
        /// removeLength is the index just past the digits, so the caller drops everything up to
        /// there. Example: "ab Z: 0412\n" gives "0412" and removeLength 10. Whitespace skipping
        /// also crosses CR/LF, so "z\r\n1234 " matches.
        /// </summary>
        private static bool TryExtractZValueFromBuffer(StringBuilder buffer, out string numericValue, out int removeLength)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                if (buffer[i] != 'z' && buffer[i] != 'Z')
                {
                    continue;
                }

                int j = i + 1;
                while (j < buffer.Length && char.IsWhiteSpace(buffer[j]))
                {
                    j++;
                }

                if (j < buffer.Length && (buffer[j] == ':' || buffer[j] == '='))
                {
                    j++;
                }

                while (j < buffer.Length && char.IsWhiteSpace(buffer[j]))
                {
                    j++;
                }

                int start = j;
                while (j < buffer.Length && char.IsDigit(buffer[j]))
                {
                    j++;
                }

                int digitLength = j - start;
                if (digitLength >= 4 && digitLength <= 6)
                {
                    if (j < buffer.Length && !char.IsDigit(buffer[j]))
                    {
                        numericValue = buffer.ToString(start, digitLength);
                        removeLength = j;
                        return true;
                    }
                }
            }

            numericValue = string.Empty;
            removeLength = 0;
            return false;
        }

        /// <summary>
        /// Only A–Z and a–z count; digits, punctuation, whitespace and non-ASCII letters do not
        /// switch a line to frame-only handling.
        /// </summary>
        private static bool ContainsAsciiLetter(string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool ContainsAsciiLetter(StringBuilder value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the index of the first CR or LF, or -1. A CRLF pair is therefore split into a
        /// frame end plus a leading LF, which the callers consume as an empty frame.
        /// </summary>
        private static int FindFrameEnd(StringBuilder value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                char current = value[i];
                if (current == '\r' || current == '\n')
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Stops both timers and closes the port while the form is closing. Errors are ignored so
        /// they cannot block closing.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                autoSendTimer.Stop();
                uiTimer.Stop();
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Parses with the invariant culture and returns the fallback for empty or non-integer
        /// text.
        /// </summary>
        private static int ParseOrDefault(string text, int fallback)
        {
            int value;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        private static Button NewButton(string text, int width, EventHandler handler)
        {
            Button button = new Button();
            button.Text = text;
            button.Width = width;
            button.Height = 28;
            button.Margin = new Padding(3, 6, 3, 3);
            if (handler != null)
            {
                button.Click += handler;
            }
            return button;
        }

        private static CheckBox NewCheckBox(string text, bool isChecked)
        {
            CheckBox checkBox = new CheckBox();
            checkBox.Text = text;
            checkBox.Checked = isChecked;
            checkBox.AutoSize = true;
            checkBox.Margin = new Padding(8, 8, 0, 0);
            return checkBox;
        }

        private static ComboBox NewComboBox(int width)
        {
            ComboBox comboBox = new ComboBox();
            comboBox.Width = width;
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox.Margin = new Padding(3, 6, 3, 3);
            return comboBox;
        }

        private static Label NewLabel(string text)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.Margin = new Padding(8, 10, 0, 0);
            return label;
        }

        private static Label NewMetricCaption(string text, int top)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.ForeColor = Color.DimGray;
            label.Location = new Point(12, top);
            return label;
        }

        private static Label NewMetricValue(string text, int fontSize)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.Font = new Font("Microsoft YaHei UI", fontSize, FontStyle.Bold);
            return label;
        }

        private static Label NewMetricPlain(string text, int top)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.Location = new Point(12, top);
            return label;
        }

        /// <summary>
        /// Minimum and Maximum are set before Value because NumericUpDown throws when Value lies
        /// outside the current range.
        /// </summary>
        private static NumericUpDown NewNumeric(decimal value, decimal minimum, decimal maximum, int width)
        {
            NumericUpDown numeric = new NumericUpDown();
            numeric.Width = width;
            numeric.Minimum = minimum;
            numeric.Maximum = maximum;
            numeric.Value = value;
            numeric.Margin = new Padding(3, 6, 3, 3);
            return numeric;
        }

        /// <summary>
        /// One raw read from the port, with the local time it was taken off the wire. It is created
        /// on the serial thread and consumed on the UI thread.
        /// </summary>
        private struct ReceivedChunk
        {
            public readonly byte[] Bytes;
            public readonly DateTime Time;

            public ReceivedChunk(byte[] bytes, DateTime time)
            {
                Bytes = bytes;
                Time = time;
            }
        }

        /// <summary>
        /// One timestamped value recorded while a T90 measurement is running; the list is cleared
        /// whenever tracking starts, completes or is discarded.
        /// </summary>
        private struct T90Sample
        {
            public readonly DateTime Time;
            public readonly double Value;

            public T90Sample(DateTime time, double value)
            {
                Time = time;
                Value = value;
            }
        }
    }
}
