// Stand-in for System.Windows.Forms.DataVisualization (the framework's chart control).
// Mono's assembly of that name is a stub whose ChartArea has no axes and that draws nothing, and no
// registry here serves a working one for net48. This holds only the members that MainForm calls, and it
// paints each chart area's background and grid and each series as a line, scaled to the axes
// (Minimum and Maximum NaN meaning: from the data). Built only when not building on Windows.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum SeriesChartType
    {
        FastLine
    }

    public class Grid
    {
        public Grid()
        {
            LineColor = Color.Black;
        }

        public Color LineColor { get; set; }
    }

    public class Axis
    {
        public Axis()
        {
            Minimum = double.NaN;
            Maximum = double.NaN;
            MajorGrid = new Grid();
        }

        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public Grid MajorGrid { get; private set; }
    }

    public class ChartArea
    {
        public ChartArea(string name)
        {
            Name = name;
            AxisX = new Axis();
            AxisY = new Axis();
            BackColor = Color.White;
        }

        public string Name { get; private set; }
        public Axis AxisX { get; private set; }
        public Axis AxisY { get; private set; }
        public Color BackColor { get; set; }
    }

    public class ChartAreaCollection : Collection<ChartArea>
    {
        public ChartArea this[string name]
        {
            get
            {
                foreach (ChartArea area in this)
                {
                    if (area.Name == name)
                    {
                        return area;
                    }
                }
                throw new ArgumentException("No chart area named " + name);
            }
        }
    }

    public class DataPoint
    {
        public DataPoint(double x, double y)
        {
            XValue = x;
            YValues = new double[] { y };
        }

        public double XValue { get; private set; }
        public double[] YValues { get; private set; }
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        public int AddXY(double xValue, double yValue)
        {
            Add(new DataPoint(xValue, yValue));
            return Count - 1;
        }
    }

    public class Series
    {
        public Series(string name)
        {
            Name = name;
            BorderWidth = 1;
            // The series color is fixed at blue here. The library instead leaves Color empty and
            // gives each series a color from the chart's palette.
            Color = Color.Blue;
            ChartArea = string.Empty;
            Points = new DataPointCollection();
        }

        public string Name { get; private set; }
        /// <summary>
        /// ChartType is never read, and every series is drawn as a line. It defaults to FastLine,
        /// the enum's only member, while the library's default chart type is Column.
        /// </summary>
        public SeriesChartType ChartType { get; set; }
        public int BorderWidth { get; set; }
        public Color Color { get; set; }
        public string ChartArea { get; set; }
        public DataPointCollection Points { get; private set; }
    }

    public class SeriesCollection : Collection<Series>
    {
    }

    public class Chart : Control
    {
        /// <summary>
        /// Grid lines and labels always split each axis range into five equal steps. The library
        /// instead picks a rounded interval from the data.
        /// </summary>
        private const int GridDivisions = 5;
        private const int LeftMargin = 56;
        private const int BottomMargin = 22;
        private const int OuterMargin = 18;

        public Chart()
        {
            ChartAreas = new ChartAreaCollection();
            Series = new SeriesCollection();
            BackColor = Color.White;
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        public ChartAreaCollection ChartAreas { get; private set; }
        public SeriesCollection Series { get; private set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (ChartAreas.Count == 0)
            {
                return;
            }

            int areaHeight = ClientSize.Height / ChartAreas.Count;
            for (int i = 0; i < ChartAreas.Count; i++)
            {
                Rectangle bounds = new Rectangle(0, i * areaHeight, ClientSize.Width, areaHeight);
                PaintArea(e.Graphics, ChartAreas[i], i == 0, bounds);
            }
        }

        private void PaintArea(Graphics graphics, ChartArea area, bool isFirstArea, Rectangle bounds)
        {
            Rectangle plot = new Rectangle(
                bounds.Left + LeftMargin,
                bounds.Top + OuterMargin,
                bounds.Width - LeftMargin - OuterMargin,
                bounds.Height - OuterMargin - BottomMargin);
            if (plot.Width <= 0 || plot.Height <= 0)
            {
                return;
            }

            List<Series> areaSeries = new List<Series>();
            foreach (Series series in Series)
            {
                if (series.ChartArea == area.Name || (series.ChartArea.Length == 0 && isFirstArea))
                {
                    areaSeries.Add(series);
                }
            }

            double minX, maxX, minY, maxY;
            GetRange(area.AxisX, areaSeries, true, out minX, out maxX);
            GetRange(area.AxisY, areaSeries, false, out minY, out maxY);

            using (SolidBrush background = new SolidBrush(area.BackColor))
            {
                graphics.FillRectangle(background, plot);
            }

            using (Pen xGridPen = new Pen(area.AxisX.MajorGrid.LineColor))
            using (Pen yGridPen = new Pen(area.AxisY.MajorGrid.LineColor))
            using (SolidBrush textBrush = new SolidBrush(ForeColor))
            {
                for (int step = 0; step <= GridDivisions; step++)
                {
                    float x = plot.Left + plot.Width * step / (float)GridDivisions;
                    float y = plot.Bottom - plot.Height * step / (float)GridDivisions;
                    graphics.DrawLine(xGridPen, x, plot.Top, x, plot.Bottom);
                    graphics.DrawLine(yGridPen, plot.Left, y, plot.Right, y);

                    string xText = FormatValue(minX + (maxX - minX) * step / GridDivisions);
                    string yText = FormatValue(minY + (maxY - minY) * step / GridDivisions);
                    SizeF xSize = graphics.MeasureString(xText, Font);
                    SizeF ySize = graphics.MeasureString(yText, Font);
                    graphics.DrawString(xText, Font, textBrush, x - xSize.Width / 2, plot.Bottom + 3);
                    graphics.DrawString(yText, Font, textBrush, plot.Left - ySize.Width - 3, y - ySize.Height / 2);
                }
            }

            Region previousClip = graphics.Clip;
            graphics.SetClip(plot);
            foreach (Series series in areaSeries)
            {
                if (series.Points.Count < 2)
                {
                    continue;
                }

                PointF[] line = new PointF[series.Points.Count];
                for (int i = 0; i < line.Length; i++)
                {
                    DataPoint point = series.Points[i];
                    line[i] = new PointF(
                        (float)(plot.Left + (point.XValue - minX) / (maxX - minX) * plot.Width),
                        (float)(plot.Bottom - (point.YValues[0] - minY) / (maxY - minY) * plot.Height));
                }

                using (Pen pen = new Pen(series.Color, series.BorderWidth))
                {
                    graphics.DrawLines(pen, line);
                }
            }
            graphics.Clip = previousClip;
        }

        private static void GetRange(Axis axis, List<Series> areaSeries, bool isX, out double minimum, out double maximum)
        {
            double dataMin = double.MaxValue;
            double dataMax = double.MinValue;
            foreach (Series series in areaSeries)
            {
                foreach (DataPoint point in series.Points)
                {
                    double value = isX ? point.XValue : point.YValues[0];
                    dataMin = Math.Min(dataMin, value);
                    dataMax = Math.Max(dataMax, value);
                }
            }

            if (dataMin > dataMax)
            {
                dataMin = 0;
                dataMax = 1;
            }

            // When Minimum or Maximum is left NaN, the axis spans exactly the data. For example, Y
            // values from 3 to 47 give labels 3, 11.8, 20.6, 29.4, 38.2 and 47. The library
            // instead widens an automatic range outward to rounded values.
            minimum = double.IsNaN(axis.Minimum) ? dataMin : axis.Minimum;
            maximum = double.IsNaN(axis.Maximum) ? dataMax : axis.Maximum;
            if (maximum <= minimum)
            {
                maximum = minimum + 1;
            }
        }

        private static string FormatValue(double value)
        {
            return value.ToString(Math.Abs(value) >= 100 ? "0" : "0.##", CultureInfo.InvariantCulture);
        }
    }
}
