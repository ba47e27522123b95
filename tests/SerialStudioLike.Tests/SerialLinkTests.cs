/*
 * Checks MainForm's serial link end to end over the port pair: opening with chosen settings,
 * switching DTR and RTS, failing to open, showing received bytes, sending text or hex, loop
 * sending, and saving the log. Each test uses a fresh FormDriver. Data written on the sensor's
 * side reaches the form only while FormDriver pumps messages, and what the form sends is read back
 * from the sensor's side. Status texts and the stats label are compared with the exact strings the
 * form sets.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace SerialStudioLike.Tests
{
    public class SerialLinkTests
    {
        [Fact]
        public void PortOpensWithTheChosenSettingsSwitchesItsLinesAndCloses()
        {
            using (FormDriver driver = new FormDriver())
            {
                // Refresh must list the program's side of the pair among the ports offered.
                driver.Click("refreshButton");
                Assert.Contains(FormDriver.ProgramPort, driver.Get<ComboBox>("portCombo").Items.Cast<string>());

                // The settings are set through the combo boxes' text before opening, since the
                // port takes them at open time.
                driver.Get<ComboBox>("baudCombo").Text = "9600";
                driver.Get<ComboBox>("dataBitsCombo").Text = "7";
                driver.Get<ComboBox>("stopBitsCombo").Text = "Two";
                driver.Get<ComboBox>("parityCombo").Text = "Even";
                driver.Get<ComboBox>("newlineCombo").Text = "无";
                driver.Check("dtrCheck", true);
                driver.OpenPort();

                SerialPort port = driver.Get<SerialPort>("serialPort");
                Assert.Equal(9600, port.BaudRate);
                Assert.Equal(7, port.DataBits);
                Assert.Equal(StopBits.Two, port.StopBits);
                Assert.Equal(Parity.Even, port.Parity);
                Assert.True(port.DtrEnable);
                // RTS was never checked, so it must stay off after opening.
                Assert.False(port.RtsEnable);
                Assert.Equal("已连接: " + FormDriver.ProgramPort, driver.Get<ToolStripStatusLabel>("statusLabel").Text);
                Assert.StartsWith("状态: 已连接", driver.Get<Label>("statsLabel").Text);

                // The lines switch while the port stays open, without closing and reopening it.
                driver.Check("rtsCheck", true);
                driver.Check("dtrCheck", false);
                Assert.True(port.RtsEnable);
                Assert.False(port.DtrEnable);

                driver.Click("closeButton");
                Assert.False(port.IsOpen);
                Assert.Equal("已断开", driver.Get<ToolStripStatusLabel>("statusLabel").Text);
                Assert.StartsWith("状态: 未连接", driver.Get<Label>("statsLabel").Text);
            }
        }

        [Fact]
        public void PortThatCannotBeOpenedShowsTheErrorBox()
        {
            using (FormDriver driver = new FormDriver())
            {
                ComboBox portCombo = driver.Get<ComboBox>("portCombo");
                // This port name does not exist, so opening fails. WhenShown closes the error box
                // so that Click can return.
                portCombo.Items.Add("/dev/ttyACM-unplugged");
                portCombo.Text = "/dev/ttyACM-unplugged";

                string boxCaption = driver.WhenShown(form => form.Close(), () => driver.Click("openButton"));

                Assert.Equal("打开串口失败", boxCaption);
                Assert.Equal("打开失败", driver.Get<ToolStripStatusLabel>("statusLabel").Text);
                Assert.False(driver.Get<SerialPort>("serialPort").IsOpen);
            }
        }

        [Fact]
        public void ReceivedBytesShowWithTimestampOrAsHexAndClear()
        {
            using (FormDriver driver = new FormDriver())
            {
                TextBox receiveBox = driver.Get<TextBox>("receiveBox");
                driver.OpenPort();

                // "state ok" plus CR LF is 10 bytes, the count the stats label must show.
                driver.SensorWrite("state ok\r\n");
                Assert.Matches(@"^\[\d\d:\d\d:\d\d\.\d{3}\] state ok\r\n$", receiveBox.Text);
                Assert.Contains("接收: 10 字节", driver.Get<Label>("statsLabel").Text);
                Assert.Equal("最新数据: state ok", driver.Get<Label>("latestFrameLabel").Text);

                driver.Check("hexDisplayCheck", true);
                // With hex display on and timestamps off, "AB" shows as 41 42. It follows the CR
                // LF that ended the earlier text line.
                driver.Check("timestampCheck", false);
                driver.SensorWrite("AB");
                Assert.EndsWith("\r\n41 42" + Environment.NewLine, receiveBox.Text);

                // Clearing must also empty the frame list, reset the latest-frame label and drop
                // any partial line held in the text frame buffer.
                driver.Click("clearRxButton");
                Assert.Equal(string.Empty, receiveBox.Text);
                Assert.Empty(driver.Get<ListBox>("frameList").Items);
                Assert.Equal("最新数据: --", driver.Get<Label>("latestFrameLabel").Text);
                Assert.Equal(0, driver.Get<System.Text.StringBuilder>("textFrameBuffer").Length);
            }
        }

        [Fact]
        public void SendWritesTextWithTheChosenNewlineOrHexBytes()
        {
            using (FormDriver driver = new FormDriver())
            {
                TextBox sendBox = driver.Get<TextBox>("sendBox");
                sendBox.Text = "ping";
                // Sending while closed only sets the status text and writes nothing.
                driver.Click("sendButton");
                Assert.Equal("串口未打开", driver.Get<ToolStripStatusLabel>("statusLabel").Text);

                driver.Get<ComboBox>("newlineCombo").Text = "LF";
                driver.OpenPort();
                // With LF chosen and newline appending on, "ping" goes out as 5 bytes.
                driver.Check("appendNewlineCheck", true);
                driver.Click("sendButton");
                Assert.Equal("ping\n", driver.SensorRead(200));

                driver.Check("hexSendCheck", true);
                sendBox.Text = "01 0a FF";
                driver.Click("sendButton");
                Assert.Equal("\u0001\n\u00ff", driver.SensorRead(200));

                // "zz" is not hex, so nothing is sent. The byte total stays at 5 + 3 = 8.
                sendBox.Text = "zz";
                driver.Click("sendButton");
                Assert.Equal(string.Empty, driver.SensorRead(200));
                Assert.Contains("发送: 8 字节", driver.Get<Label>("statsLabel").Text);
            }
        }

        [Fact]
        public void LoopSendRepeatsAtItsIntervalUntilStopped()
        {
            using (FormDriver driver = new FormDriver())
            {
                driver.OpenPort();
                driver.Get<TextBox>("sendBox").Text = "tick";
                // At a 100 ms interval, 650 ms would give about six sends. The range of 3 to 7
                // allows for timer jitter.
                driver.Get<NumericUpDown>("intervalBox").Value = 100;
                driver.Check("autoSendCheck", true);
                string sent = driver.SensorRead(650);
                Assert.InRange(Regex.Matches(sent, "tick").Count, 3, 7);

                driver.Click("stopAutoSendButton");
                // This short read drains anything already in flight before the 400 ms read that
                // must come back empty.
                driver.SensorRead(50);
                Assert.Equal(string.Empty, driver.SensorRead(400));
                Assert.False(driver.Get<CheckBox>("autoSendCheck").Checked);
            }
        }

        [Fact]
        public void SaveLogWritesEveryRxAndTxEntry()
        {
            using (FormDriver driver = new FormDriver())
            {
                driver.OpenPort();
                // The chunk is written in one call and must be logged as one RX entry, with its CR
                // LF escaped.
                driver.SensorWrite("a\r\nb");
                driver.Get<TextBox>("sendBox").Text = "hi\r\n";
                driver.Click("sendButton");

                // A unique file name in the temp folder keeps runs from clashing; the file is
                // deleted after reading.
                string path = Path.Combine(Path.GetTempPath(), "co2_log_" + Guid.NewGuid().ToString("N") + ".txt");
                string defaultName = null;
                driver.WhenShown(form => defaultName = driver.SaveFileAs(form, path), () => driver.Click("saveLogButton"));

                // The save dialog must offer a default name that carries the date and time.
                Assert.Matches(@"^co2_monitor_\d{8}_\d{6}\.txt$", defaultName);
                string[] lines = File.ReadAllLines(path);
                File.Delete(path);
                Assert.Equal(2, lines.Length);
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\tRX\ta\\r\\nb$", lines[0]);
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\tTX\thi\\r\\n$", lines[1]);
            }
        }
    }
}
