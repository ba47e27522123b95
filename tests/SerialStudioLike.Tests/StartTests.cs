/*
 * Opens the form and checks its layout at the default size. The title must match, and the main
 * controls must be visible, lie inside the client area, and meet a minimum height and a width of
 * at least 100. The latest-frame label must fit within its parent, and the status strip must sit
 * below the chart.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

namespace SerialStudioLike.Tests
{
    public class StartTests
    {
        [Fact]
        public void WindowShowsEveryPartWithAUsableSize()
        {
            using (FormDriver driver = new FormDriver())
            {
                Assert.Equal("快速响应版二氧化碳传感器数据监控", driver.Form.Text);

                AssertShown(driver, driver.Get<Chart>("chart"), 200);
                AssertShown(driver, driver.Get<TextBox>("receiveBox"), 60);
                AssertShown(driver, driver.Get<TextBox>("sendBox"), 20);
                AssertShown(driver, driver.Get<ListBox>("frameList"), 60);
                AssertShown(driver, driver.Get<StatusStrip>("statusStrip"), 10);

                Label latestFrame = driver.Get<Label>("latestFrameLabel");
                Assert.True(latestFrame.Visible);
                // The label is checked against its parent rather than the form, so clipping by its
                // own container is caught.
                Assert.True(latestFrame.Parent.ClientRectangle.Contains(latestFrame.Bounds), "最新数据 is cut off");

                Rectangle chartOnForm = OnForm(driver, driver.Get<Chart>("chart"));
                Rectangle stripOnForm = OnForm(driver, driver.Get<StatusStrip>("statusStrip"));
                Assert.True(stripOnForm.Top >= chartOnForm.Bottom, "the status strip is not below the chart");
            }
        }

        private static void AssertShown(FormDriver driver, Control control, int minimumHeight)
        {
            Assert.True(control.Visible);
            Rectangle bounds = OnForm(driver, control);
            Assert.True(driver.Form.ClientRectangle.Contains(bounds), control.Name + " lies outside the window");
            Assert.True(bounds.Height >= minimumHeight && bounds.Width >= 100, "too small: " + bounds);
        }

        private static Rectangle OnForm(FormDriver driver, Control control)
        {
            // Maps the control's client area to screen coordinates and then into the form's client
            // coordinates, so controls nested at any depth compare in one frame.
            return driver.Form.RectangleToClient(control.RectangleToScreen(control.ClientRectangle));
        }
    }
}
