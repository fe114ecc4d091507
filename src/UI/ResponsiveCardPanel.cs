/*
 * Lays out child elements in a grid of one or two equal-width columns, filled row by row, with Gap
 * pixels between columns and between rows. Each row is as tall as its tallest child.
 * MeasureOverride measures children and totals the row heights. ArrangeOverride rebuilds the row
 * heights from the children's DesiredSize, so it depends on the measure pass having run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RalneLix.UI;

public sealed class ResponsiveCardPanel : Panel {
    public static readonly DependencyProperty MinColumnWidthProperty =
        DependencyProperty.Register(nameof(MinColumnWidth), typeof(double), typeof(ResponsiveCardPanel),
            new FrameworkPropertyMetadata(300d, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    public static readonly DependencyProperty GapProperty =
        DependencyProperty.Register(nameof(Gap), typeof(double), typeof(ResponsiveCardPanel),
            new FrameworkPropertyMetadata(16d, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    public double MinColumnWidth {
        get => (double)GetValue(MinColumnWidthProperty);
        set => SetValue(MinColumnWidthProperty, value);
    }

    public double Gap {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    private int ColumnsFor(double width) {
        // Two columns only when width holds two minimum columns plus one gap; with the defaults
        // that is 300*2+16 = 616. Written as a negation so a NaN width falls back to one column.
        return !(width >= MinColumnWidth * 2 + Gap) ? 1 : 2;
    }

    protected override Size MeasureOverride(Size availableSize) {
        if (InternalChildren.Count == 0) return new Size();
        // An unbounded width is replaced by exactly the two-column threshold, which always yields
        // two columns.
        var width = double.IsInfinity(availableSize.Width) ? MinColumnWidth * 2 + Gap : Math.Max(0, availableSize.Width);
        var columns = ColumnsFor(width);
        // E.g. width 700, Gap 16: (700-16)/2 = 342 per cell.
        var cellWidth = columns == 2 ? Math.Max(0, (width - Gap) / 2) : width;
        var rows = new List<double>();
        for (var i = 0; i < InternalChildren.Count; i += 1) {
            var child = InternalChildren[i];
            child.Measure(new Size(cellWidth, double.PositiveInfinity));
            // Integer division puts children 0 and 1 in row 0 and child 2 in row 1 when there are
            // two columns.
            var r = i / columns;
            while (rows.Count <= r) rows.Add(0);
            rows[r] = Math.Max(rows[r], child.DesiredSize.Height);
        }
        var height = rows.Sum();
        // Gaps only go between rows, so three rows add two gaps.
        if (rows.Count > 1) height += Gap * (rows.Count - 1);
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize) {
        if (InternalChildren.Count == 0) return finalSize;
        // The column count is recomputed from the final width, which can differ from the width
        // used in measure.
        var columns = ColumnsFor(finalSize.Width);
        var cellWidth = columns == 2 ? Math.Max(0, (finalSize.Width - Gap) / 2) : finalSize.Width;
        var rows = new List<double>();
        for (var i = 0; i < InternalChildren.Count; i += 1) {
            var r = i / columns;
            while (rows.Count <= r) rows.Add(0);
            rows[r] = Math.Max(rows[r], InternalChildren[i].DesiredSize.Height);
        }
        var y = 0d;
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex += 1) {
            for (var column = 0; column < columns; column += 1) {
                var childIndex = rowIndex * columns + column;
                if (childIndex >= InternalChildren.Count) break;
                var x = column * (cellWidth + Gap);
                InternalChildren[childIndex].Arrange(new Rect(x, y, cellWidth, rows[rowIndex]));
            }
            y += rows[rowIndex];
            if (rowIndex < rows.Count - 1) y += Gap;
        }
        return finalSize;
    }
}
