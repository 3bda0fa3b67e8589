/*
 * Draws one line of text at the element's top-left corner showing the process's working set in
 * kilobytes, read again on each render pass.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

/**
 * Renders the total memory used label for the tooltip.
 */
internal class MemoryCountLabelRenderer : FrameworkElement
{
    protected override void OnRender( DrawingContext InDrawingContext )
    {
        // WorkingSet is in bytes and the integer division truncates, so 52,429,312 bytes shows as
        // 51,200 KB.
        string Label = string.Format( "Total memory used: {0:N0} KB", Environment.WorkingSet / 1024 );
        FormattedText Text = new FormattedText( Label, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface( "Segoe UI" ), 11.0, Brushes.Black, VisualTreeHelper.GetDpi( this ).PixelsPerDip );
        InDrawingContext.DrawText( Text, new Point( 0.0, 0.0 ) );
    }
}
