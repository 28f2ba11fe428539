/*
 * A Grid that spaces its children by rewriting each child's Margin from one shared ChildMargin.
 * Child edges on the outer border of the occupied cells get no margin and inner edges get half, so
 * two neighbours together show one full margin. Margins are recomputed on every measure pass and
 * when the CLR setter runs.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dorvevik.Shared.UI
{
    public class GridLayout : Grid
    {
        public Thickness ChildMargin
        {
            get { return (Thickness)GetValue(ChildMarginProperty); }
            set
            {
                SetValue(ChildMarginProperty, value);
                UpdateChildMargins();
            }
        }

        /// <summary>
        /// AffectsMeasure makes changes that skip the setter, such as bindings or styles, still
        /// trigger MeasureOverride and so a recompute.
        /// </summary>
        public readonly static DependencyProperty ChildMarginProperty =
            DependencyProperty.Register("ChildMargin", typeof(Thickness), typeof(GridLayout),
                new FrameworkPropertyMetadata(new Thickness(5)) { AffectsArrange = true, AffectsMeasure = true } );

        public void UpdateChildMargins()
        {
            //calculate size of grid
            int maxCol = 0;
            int maxRow = 0;

            // First pass finds the occupied extent as row plus span, e.g. a child at row 2
            // spanning 3 makes maxRow 5.
            foreach(UIElement e in InternalChildren)
            {
                int row = Grid.GetRow(e);
                int rowCount = Grid.GetRowSpan(e);

                int col = Grid.GetColumn(e);
                int colCount = Grid.GetColumnSpan(e);

                if (row + rowCount > maxRow)
                    maxRow = row + rowCount;
                if (col + colCount > maxCol)
                    maxCol = col + colCount;
            }

            foreach(UIElement e in InternalChildren)
            {
                FrameworkElement fe = e as FrameworkElement;
                if (fe != null)
                {
                    int row = Grid.GetRow(fe);
                    int rowCount = Grid.GetRowSpan(fe);

                    int col = Grid.GetColumn(fe);
                    int colCount = Grid.GetColumnSpan(fe);

                    // Each side starts at half; sides on the outer border drop to zero. Example:
                    // ChildMargin 10 in a single row gives top and bottom 0.
                    double cleft = 0.5;
                    double ctop = 0.5;
                    double cright = 0.5;
                    double cbottom = 0.5;

                    if (row == 0) ctop = 0;
                    if (row + rowCount >= maxRow)
                        cbottom = 0;
                    if (col == 0)
                        cleft = 0;
                    if (col + colCount >= maxCol)
                        cright = 0;

                    fe.Margin = new Thickness(
                        ChildMargin.Left * cleft,
                        ChildMargin.Top * ctop,
                        ChildMargin.Right * cright,
                        ChildMargin.Bottom * cbottom
                        );
                }
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            UpdateChildMargins();
            return base.MeasureOverride(availableSize);
        }
    }
}
