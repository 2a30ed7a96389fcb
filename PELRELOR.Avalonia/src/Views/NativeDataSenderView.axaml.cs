using System;
using Avalonia;
using Avalonia.Controls;

namespace PELRELOR.Avalonia.Views;

public sealed partial class NativeDataSenderView : UserControl
{
    /// <summary>
    /// Named in the XAML root; binding is idempotent, so it may run alongside the handler the
    /// constructor adds.
    /// </summary>
    private void OnDataSenderDataContextChanged(object? sender, EventArgs args) => BindSender();

    /// <summary>
    /// Wraps one child and rounds its measured size up to whole pixels.
    /// </summary>
    private sealed class SenderHelpPixelSnapper : Decorator
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            var size = base.MeasureOverride(availableSize);
            // Ceiling rounds up, never down, so a measured 120.3 x 18.6 becomes 121 x 19 and
            // content is not clipped.
            return new Size(Math.Ceiling(size.Width), Math.Ceiling(size.Height));
        }
    }
}
