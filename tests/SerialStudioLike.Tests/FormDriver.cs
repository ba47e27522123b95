using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SerialStudioLike.Tests
{
    // Drives MainForm as Program runs it: the form is shown and its messages pumped on the test's thread,
    // and its controls are reached through their fields.
    internal sealed class FormDriver : IDisposable
    {
        // The program's side and the sensor's side of the socat pair that tests/run.sh makes.
        public static readonly string ProgramPort = Environment.GetEnvironmentVariable("SERIAL_TEST_PORT") ?? "/dev/ttyACM9";
        public static readonly string SensorPort = Environment.GetEnvironmentVariable("SERIAL_TEST_SENSOR") ?? "/tmp/serialstudio-sensor";

        private readonly SerialPort sensor;

        public FormDriver()
        {
            Application.EnableVisualStyles();
            Form = new MainForm();
            Form.Show();
            // Lets the form finish loading before a test touches its controls.
            Pump(200);
            sensor = new SerialPort(SensorPort);
            sensor.Encoding = Encoding.GetEncoding(28591);
        }

        public MainForm Form { get; private set; }

        public T Get<T>(string fieldName)
        {
            // The name must match a private instance field of MainForm. An unknown name makes
            // GetValue throw on a null field.
            FieldInfo field = typeof(MainForm).GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            return (T)field.GetValue(Form);
        }

        public void Click(string buttonField)
        {
            Get<Button>(buttonField).PerformClick();
            Pump(50);
        }

        public void Check(string checkField, bool isChecked)
        {
            Get<CheckBox>(checkField).Checked = isChecked;
            Pump(20);
        }

        public void OpenPort()
        {
            Get<ComboBox>("portCombo").Text = ProgramPort;
            // A failed open shows a modal box. Closing it lets Click return, and a null caption
            // means no box appeared.
            string errorBox = WhenShown(box => box.Close(), () => Click("openButton"));
            Assert.True(errorBox == null && Get<SerialPort>("serialPort").IsOpen, "the port did not open: " + errorBox);
            sensor.Open();
            // Drops anything already pending, so later reads see only what the form sends during
            // the test.
            sensor.DiscardInBuffer();
        }

        // Writes on the sensor's side, then pumps until the form has taken it in.
        public void SensorWrite(string text)
        {
            sensor.Write(text);
            Pump(300);
        }

        // Writes one sensor reading line for each value, 20 a second, as the sensor does.
        public void SensorWriteReadings(IEnumerable<double> values)
        {
            Stopwatch watch = Stopwatch.StartNew();
            int written = 0;
            foreach (double value in values)
            {
                sensor.Write(string.Format(CultureInfo.InvariantCulture, " z {0:00000}\r\n", value));
                written++;
                // Line n waits until n sample periods have passed since the start, so slow pumping
                // does not make the pacing drift.
                PumpUntil(() => watch.Elapsed.TotalSeconds >= written * Waveform.SampleSeconds, 1000);
            }
            Pump(300);
        }

        // Queues a chunk as the port's receive handler does, received at the given time; the form's timer takes it in.
        public void QueueReceived(string text, DateTime time)
        {
            object queue = Get<object>("receiveQueue");
            Type chunkType = typeof(MainForm).GetNestedType("ReceivedChunk", BindingFlags.NonPublic);
            // ReceivedChunk must take a byte array and a DateTime, in that order.
            object chunk = Activator.CreateInstance(chunkType, Encoding.ASCII.GetBytes(text), time);
            queue.GetType().GetMethod("Enqueue").Invoke(queue, new object[] { chunk });
        }

        // Reads what has reached the sensor's side within the given time.
        public string SensorRead(int milliseconds)
        {
            Pump(milliseconds);
            return sensor.BytesToRead > 0 ? sensor.ReadExisting() : string.Empty;
        }

        // Runs the trigger, which shows a modal box, and hands that box to the handler from a timer;
        // returns the box's caption.
        public string WhenShown(Action<Form> handler, Action trigger)
        {
            string caption = null;
            // The trigger blocks inside the modal loop, and the timer still ticks there. If no box
            // appears, the caption stays null.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
            {
                timer.Interval = 100;
                timer.Tick += delegate
                {
                    // Any visible form other than the main one is taken as the box.
                    Form shown = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != Form && open.Visible);
                    if (shown != null)
                    {
                        timer.Stop();
                        caption = shown.Text;
                        handler(shown);
                    }
                };
                timer.Start();
                trigger();
            }
            return caption;
        }

        // Fills Mono's save dialog with the given path and confirms it; returns the name the dialog offered.
        public string SaveFileAs(Form dialog, string path)
        {
            // The dialog must have exactly one editable combo box and exactly one "Save" button;
            // Single throws otherwise.
            ComboBox fileName = dialog.Controls.OfType<ComboBox>().Single(combo => combo.DropDownStyle == ComboBoxStyle.DropDown);
            string offered = fileName.Text;
            fileName.Text = path;
            dialog.Controls.OfType<Button>().Single(button => button.Text == "Save").PerformClick();
            return offered;
        }

        public bool PumpUntil(Func<bool> condition, int timeoutMilliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMilliseconds)
                {
                    // A timeout returns false rather than throwing, so each caller decides whether
                    // it is a failure.
                    return false;
                }
                Application.DoEvents();
                Thread.Sleep(5);
            }
            return true;
        }

        public void Pump(int milliseconds)
        {
            // The condition is never true, so this always pumps for the full time.
            PumpUntil(() => false, milliseconds);
        }

        public void Dispose()
        {
            // The sensor side opens only in OpenPort, so it may still be closed here.
            if (sensor.IsOpen)
            {
                sensor.Close();
            }
            Form.Close();
            Form.Dispose();
            // Lets the close and dispose messages be processed before the next test.
            Pump(20);
        }
    }
}
