/*
 * Checks how MainForm turns sensor lines into measurements, driving the real form through
 * FormDriver over the serial port pair. Each test opens a fresh form and the program's port,
 * writes from the sensor's side, and pumps messages before reading the chart series, labels and
 * frame list through the form's private fields. The tests cover value extraction, the curve's
 * point limit and axis scaling, T90 after a step, and the breathing rate with detection on and
 * off.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

namespace SerialStudioLike.Tests
{
    public class MeasurementTests
    {
        [Fact]
        public void ZValuesAndWholeNumbersBecomeSamplesAndOtherFramesGoToTheList()
        {
            using (FormDriver driver = new FormDriver())
            {
                Series series = driver.Get<Series>("chartSeries");
                driver.OpenPort();

                // One line can carry two values, and the marker may be upper or lower case, so
                // this line adds both 450 and 412.
                driver.SensorWrite(" Z 00450 z 00412\r\n");
                driver.SensorWrite("z:01234\r\n");
                driver.SensorWrite("Z=12345\r\n");
                // The value 54321 arrives split across two writes, so the form must hold the
                // unfinished line until its newline arrives.
                driver.SensorWrite(" z 5432");
                driver.SensorWrite("1\r\n");
                // A bare whole number becomes a sample, while the text line after it in the same
                // write only goes to the frame list.
                driver.SensorWrite("888\r\nsensor warming up\r\n");
                driver.SensorWrite("777\r\n");
                driver.SensorWrite("no value\r\n");
                Assert.Equal(new double[] { 450, 412, 1234, 12345, 54321, 888, 777 }, series.Points.Select(point => point.YValues[0]));
                Assert.Equal("777", driver.Get<Label>("currentValueLabel").Text);
                // The list shows newest first and keeps every line that is not a z reading, so 777
                // and 888 appear here but 450 does not.
                Assert.Equal(new object[] { "no value", "777", "sensor warming up", "888" }, driver.Get<ListBox>("frameList").Items.Cast<object>());
                Assert.Equal("最新数据: no value", driver.Get<Label>("latestFrameLabel").Text);

                // With extraction off, the z line below adds no point, and the current value keeps
                // 777.
                driver.Check("extractValueCheck", false);
                driver.SensorWrite("z 00999\r\n");
                Assert.Equal(7, series.Points.Count);
                Assert.Equal("777", driver.Get<Label>("currentValueLabel").Text);
            }
        }

        [Fact]
        public void CurveKeepsTheChosenPointCountScalesToTheDataAndResets()
        {
            using (FormDriver driver = new FormDriver())
            {
                Series series = driver.Get<Series>("chartSeries");
                ChartArea area = driver.Get<Chart>("chart").ChartAreas["MainArea"];
                driver.OpenPort();

                // Two writes of 75 readings each give 150 readings, counting up from 500 to 649.
                for (int chunk = 0; chunk < 2; chunk++)
                {
                    StringBuilder readings = new StringBuilder();
                    for (int i = 0; i < 75; i++)
                    {
                        readings.AppendFormat(CultureInfo.InvariantCulture, " z {0:00000}\r\n", 500 + chunk * 75 + i);
                    }
                    driver.SensorWrite(readings.ToString());
                }
                Assert.Equal(150, series.Points.Count);

                // Applying 100 drops the oldest 50 points, so the first point kept is 500 + 50 =
                // 550. The X axis spans the points' positions 51 to 150, and the Y axis leaves a
                // margin around the data's range of 550 to 649.
                driver.Get<NumericUpDown>("pointCountBox").Value = 100;
                driver.Click("applyPointCountButton");
                Assert.Equal(100, series.Points.Count);
                Assert.Equal(550, series.Points[0].YValues[0]);
                Assert.Equal(51, area.AxisX.Minimum);
                Assert.Equal(150, area.AxisX.Maximum);
                Assert.InRange(area.AxisY.Minimum, 530, 549);
                Assert.InRange(area.AxisY.Maximum, 650, 670);

                // Reset empties the curve, returns both Y limits to NaN and sets the breathing
                // state back to its waiting text.
                driver.Click("resetChartButton");
                Assert.Empty(series.Points);
                Assert.True(double.IsNaN(area.AxisY.Minimum) && double.IsNaN(area.AxisY.Maximum));
                Assert.Equal("呼吸状态: 等待数据", driver.Get<Label>("breathStateLabel").Text);
            }
        }

        [Fact]
        public void StepShowsT90AndASmallChangeStartsNoMeasurement()
        {
            using (FormDriver driver = new FormDriver())
            {
                Label t90Label = driver.Get<Label>("t90ValueLabel");
                driver.OpenPort();

                // A smoothed step from 400 to 4000, written at the sensor's pace, must yield a T90
                // shown either in whole milliseconds or in seconds with two decimals.
                driver.SensorWriteReadings(Waveform.Follow(Enumerable.Repeat(400.0, 10).Concat(Enumerable.Repeat(4000.0, 50))));
                string t90Text = t90Label.Text;
                Assert.Matches(@"^T90: (\d+ ms|\d+\.\d\d s)$", t90Text);

                // A rise of only 200 must start no new measurement, so the T90 text stays as it
                // was.
                driver.SensorWriteReadings(Enumerable.Repeat(4200.0, 10));
                Assert.Equal(t90Text, t90Label.Text);

                // Readings taken in by one timer tick keep the times they were received at.
                DateTime received = DateTime.Now;
                // 90 % of the 3600 rise is 3640. The 3700 reading is the first to reach it, 50 ms
                // after the 3500 reading, which matches the expected text.
                double[] readings = { 400, 400, 400, 400, 400, 400, 3500, 3700, 3900, 4000, 4000, 4000, 4000, 4000, 4000 };
                for (int i = 0; i < readings.Length; i++)
                {
                    driver.QueueReceived(string.Format(CultureInfo.InvariantCulture, " z {0:00000}\r\n", readings[i]), received.AddMilliseconds(50 * i));
                }
                driver.Pump(300);
                Assert.Equal("T90: 50 ms", t90Label.Text);
            }
        }

        [Fact]
        public void BreathingShowsItsRateWhileDetectionIsOn()
        {
            using (FormDriver driver = new FormDriver())
            {
                Label rateLabel = driver.Get<Label>("respRateValueLabel");
                driver.OpenPort();

                // 30 breaths a minute give a 2 s period; 7 s of it is enough for a rate, which the
                // test takes from the label's second word.
                driver.SensorWriteReadings(Waveform.Follow(Waveform.Breaths(30, 7, 400, 4000)));
                double rate = double.Parse(rateLabel.Text.Split(' ')[1], CultureInfo.InvariantCulture);
                Assert.InRange(rate, 27, 33);
                Assert.Equal("呼吸状态: 检测中", driver.Get<Label>("breathStateLabel").Text);

                // One reading follows the uncheck before the labels are read, and the labels must
                // then show no rate and the waiting state.
                driver.Check("rrEnabledCheck", false);
                driver.SensorWriteReadings(new double[] { 4000 });
                Assert.Equal("呼吸频率: -- 次/分", rateLabel.Text);
                Assert.Equal("呼吸状态: 等待数据", driver.Get<Label>("breathStateLabel").Text);
            }
        }
    }
}
