// Plain stand-in for Telerik UI for WPF (a third-party UI library that cannot be had here):
// chart and gauge elements. They hold their series, axes and items so bindings and code work;
// nothing is drawn beyond what the WPF base classes give.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Telerik.Windows.Controls.ChartView;
using Telerik.Windows.Controls.Charting;

namespace Telerik.Windows.Controls
{
    /// <summary>A chart holding its series (the content) and two axes as logical children, so
    /// their bindings see the chart's names and DataContext.</summary>
    [ContentProperty("Series")]
    public class RadCartesianChart : Control
    {
        public static readonly DependencyProperty HorizontalAxisProperty = DependencyProperty.Register("HorizontalAxis",
            typeof(FrameworkElement), typeof(RadCartesianChart), new PropertyMetadata(null, OnAxisChanged));

        public static readonly DependencyProperty VerticalAxisProperty = DependencyProperty.Register("VerticalAxis",
            typeof(FrameworkElement), typeof(RadCartesianChart), new PropertyMetadata(null, OnAxisChanged));

        readonly List<CartesianSeries> attached = new List<CartesianSeries>();

        public RadCartesianChart()
        {
            Series.CollectionChanged += (s, e) =>
            {
                foreach (var gone in attached.Except(Series).ToList())
                {
                    RemoveLogicalChild(gone);
                    attached.Remove(gone);
                }
                foreach (var added in Series.Except(attached).ToList())
                {
                    AddLogicalChild(added);
                    attached.Add(added);
                }
            };
        }

        public ObservableCollection<CartesianSeries> Series { get; } = new ObservableCollection<CartesianSeries>();

        public FrameworkElement HorizontalAxis
        {
            get { return (FrameworkElement)GetValue(HorizontalAxisProperty); }
            set { SetValue(HorizontalAxisProperty, value); }
        }

        public FrameworkElement VerticalAxis
        {
            get { return (FrameworkElement)GetValue(VerticalAxisProperty); }
            set { SetValue(VerticalAxisProperty, value); }
        }

        /// <summary>Gives each series its stroke. A default palette is set, so legends get colours.</summary>
        public ChartPalette Palette { get; set; } = ChartPalette.Default;

        protected override IEnumerator LogicalChildren =>
            attached.Cast<object>().Concat(new object[] { HorizontalAxis, VerticalAxis }.Where(a => a != null)).GetEnumerator();

        static void OnAxisChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var chart = (RadCartesianChart)d;
            if (e.OldValue != null)
                chart.RemoveLogicalChild(e.OldValue);
            if (e.NewValue != null)
                chart.AddLogicalChild(e.NewValue);
        }
    }

    public class RadChart : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource",
            typeof(IEnumerable), typeof(RadChart));

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public ChartDefaultView DefaultView { get; set; }
    }

    public class RadRadialGauge : ContentControl { }
}

namespace Telerik.Windows.Controls.ChartView
{
    public abstract class ChartSeries : Control { }

    public abstract class CartesianSeries : ChartSeries
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource",
            typeof(IEnumerable), typeof(CartesianSeries));

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }
    }

    public class LineSeries : CartesianSeries
    {
        public static readonly DependencyProperty DashArrayProperty = DependencyProperty.Register("DashArray",
            typeof(DoubleCollection), typeof(LineSeries));

        public string DisplayName { get; set; }

        public DataPointBinding CategoryBinding { get; set; }

        public DataPointBinding ValueBinding { get; set; }

        public DoubleCollection DashArray
        {
            get { return (DoubleCollection)GetValue(DashArrayProperty); }
            set { SetValue(DashArrayProperty, value); }
        }
    }

    public class SplineSeries : LineSeries { }

    public abstract class DataPointBinding { }

    /// <summary>Takes a data point's category or value from the item property of that name.</summary>
    public class PropertyNameDataPointBinding : DataPointBinding
    {
        public PropertyNameDataPointBinding(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; }
    }

    public class CategoricalAxis : Control { }

    public class LinearAxis : Control
    {
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(double), typeof(LinearAxis));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(double), typeof(LinearAxis));
        public static readonly DependencyProperty MajorStepProperty = DependencyProperty.Register("MajorStep", typeof(double), typeof(LinearAxis));
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(object), typeof(LinearAxis));

        public double Minimum { get { return (double)GetValue(MinimumProperty); } set { SetValue(MinimumProperty, value); } }
        public double Maximum { get { return (double)GetValue(MaximumProperty); } set { SetValue(MaximumProperty, value); } }
        public double MajorStep { get { return (double)GetValue(MajorStepProperty); } set { SetValue(MajorStepProperty, value); } }
        public object Title { get { return GetValue(TitleProperty); } set { SetValue(TitleProperty, value); } }
    }

    /// <summary>Strokes given to series by their index, repeating.</summary>
    public class ChartPalette
    {
        internal static readonly ChartPalette Default = new ChartPalette(Brushes.SteelBlue, Brushes.OrangeRed, Brushes.ForestGreen,
            Brushes.Goldenrod, Brushes.MediumPurple, Brushes.Teal, Brushes.Crimson, Brushes.SlateGray);

        readonly Brush[] strokes;

        internal ChartPalette(params Brush[] strokes)
        {
            this.strokes = strokes;
        }

        public PaletteEntry? GetEntry(ChartSeries series, int index) => new PaletteEntry(strokes[index % strokes.Length]);
    }

    public struct PaletteEntry
    {
        internal PaletteEntry(Brush stroke)
        {
            Stroke = stroke;
        }

        public Brush Stroke { get; }
    }
}

namespace Telerik.Windows.Controls.Charting
{
    public class ChartDefaultView : Control
    {
        public ChartArea ChartArea { get; set; }

        public ChartLegend ChartLegend { get; set; }
    }

    public class ChartArea : Control
    {
        public string LegendName { get; set; }
    }

    public class ChartLegend : Control { }
}

namespace Telerik.Windows.Controls.Gauge
{
    public class RadialGauge : Control { }

    public class RadialScale : Control
    {
        public Collection<FrameworkElement> Indicators { get; } = new Collection<FrameworkElement>();
    }

    public class NumericIndicator : Control { }

    public class Needle : Control { }
}
