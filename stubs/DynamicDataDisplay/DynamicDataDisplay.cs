// Stand-in for the DynamicDataDisplay chart library, which no package registry serves. It holds
// only what the configurator uses: a plotter with a header, a legend and line graphs, and the
// point data sources behind them. A line graph draws its source's points as one line scaled to
// the plotter's size, and draws it anew each time the source raises DataChanged.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.DataSources;

[assembly: XmlnsDefinition("http://research.microsoft.com/DynamicDataDisplay/1.0", "Microsoft.Research.DynamicDataDisplay")]

namespace Microsoft.Research.DynamicDataDisplay
{
    public class ChartPlotter : Grid
    {
        public ChartPlotter()
        {
            Legend = new StackPanel();
            Legend.HorizontalAlignment = HorizontalAlignment.Right;
            Legend.VerticalAlignment = VerticalAlignment.Top;
            Children.Add(Legend);
        }

        // One line of text a graph: its pen description, in its pen's colour.
        public StackPanel Legend { get; private set; }

        public LineGraph AddLineGraph(IPointDataSource pointSource, Pen pen, PenDescription description)
        {
            LineGraph graph = new LineGraph(pointSource, pen);
            Children.Insert(0, graph);

            TextBlock legendLine = new TextBlock();
            legendLine.Text = description.Text;
            legendLine.Foreground = pen.Brush;
            Legend.Children.Add(legendLine);
            return graph;
        }

        // A graph always spans its points' range, so fitting the view is drawing it anew.
        public void FitToView()
        {
            foreach (LineGraph graph in Children.OfType<LineGraph>())
            {
                graph.InvalidateVisual();
            }
        }
    }

    // A caption shown at the top of the plotter.
    public class Header : ContentControl
    {
        public Header()
        {
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Top;
        }
    }

    public class PenDescription
    {
        public PenDescription(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    public class LineGraph : FrameworkElement
    {
        private IPointDataSource pointSource;
        private Pen pen;

        public LineGraph(IPointDataSource pointSource, Pen pen)
        {
            this.pointSource = pointSource;
            this.pen = pen;
            pointSource.DataChanged += (sender, e) => InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            List<Point> points = pointSource.GetPoints().ToList();
            if (points.Count < 2)
            {
                return;
            }

            double minX = points.Min(p => p.X);
            double maxX = points.Max(p => p.X);
            double minY = points.Min(p => p.Y);
            double maxY = points.Max(p => p.Y);

            // Y grows upward on a chart and downward on the screen.
            List<Point> screenPoints = points.Select(p => new Point(
                Scale(p.X, minX, maxX, ActualWidth),
                ActualHeight - Scale(p.Y, minY, maxY, ActualHeight))).ToList();

            StreamGeometry line = new StreamGeometry();
            using (StreamGeometryContext context = line.Open())
            {
                context.BeginFigure(screenPoints[0], false, false);
                context.PolyLineTo(screenPoints.Skip(1).ToList(), true, false);
            }
            drawingContext.DrawGeometry(null, pen, line);
        }

        // Places value within size as it lies within min to max; a range of one value lies
        // in the middle.
        private static double Scale(double value, double min, double max, double size)
        {
            if (max == min)
            {
                return size / 2;
            }
            return (value - min) / (max - min) * size;
        }
    }
}

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    public interface IPointDataSource
    {
        IEnumerable<Point> GetPoints();

        event EventHandler DataChanged;
    }

    // Points from a sequence of items: X and Y come from the mappings set, 0 where none is set.
    // The sequence is read anew each time, so an array changed in place shows its new values
    // after RaiseDataChanged.
    public class EnumerableDataSource<T> : IPointDataSource
    {
        private IEnumerable<T> data;
        private Func<T, double> xMapping = item => 0;
        private Func<T, double> yMapping = item => 0;

        public EnumerableDataSource(IEnumerable<T> data)
        {
            this.data = data;
        }

        public event EventHandler DataChanged;

        public void SetXMapping(Func<T, double> mapping)
        {
            xMapping = mapping;
        }

        public void SetYMapping(Func<T, double> mapping)
        {
            yMapping = mapping;
        }

        public void RaiseDataChanged()
        {
            DataChanged?.Invoke(this, EventArgs.Empty);
        }

        public IEnumerable<Point> GetPoints()
        {
            return data.Select(item => new Point(xMapping(item), yMapping(item)));
        }
    }

    // Joins two sources point by point: X from the first, Y from the second.
    public class CompositeDataSource : IPointDataSource
    {
        private IPointDataSource[] parts;

        public CompositeDataSource(params IPointDataSource[] parts)
        {
            this.parts = parts;
            foreach (IPointDataSource part in parts)
            {
                part.DataChanged += (sender, e) => DataChanged?.Invoke(this, e);
            }
        }

        public event EventHandler DataChanged;

        public IEnumerable<Point> GetPoints()
        {
            return parts[0].GetPoints().Zip(parts[1].GetPoints(), (x, y) => new Point(x.X, y.Y));
        }
    }
}
