using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalneRa.Tools
{
    /// <summary>
    /// The status overlay (image and text) over a camera's canvas. A canvas holds at most one; a
    /// new one replaces the one before.
    /// </summary>
    public static class CanvasOverlayHelper
    {
        private const string OverlayTag = "StatusOverlay";

        public static void ShowOverlay(Canvas canvas, string text, string imagePath)
        {
            // Clearing first keeps the one-overlay rule when the status changes again and again.
            ClearOverlay(canvas);

            var content = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            content.Children.Add(new Image
            {
                Source = new BitmapImage(new Uri(imagePath, UriKind.Relative)),
                Width = 111,
                Height = 100,
                Margin = new Thickness(0, 0, 0, 10)
            });
            content.Children.Add(new TextBlock
            {
                Text = text,
                Foreground = Brushes.LightGray,
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center
            });

            var overlay = new Border
            {
                Tag = OverlayTag,
                Background = new SolidColorBrush(Color.FromArgb(128, 45, 45, 48)),
                IsHitTestVisible = false,
                Child = content
            };
            // The canvas does not stretch its children, so the overlay follows its size.
            overlay.SetBinding(FrameworkElement.WidthProperty, new Binding(nameof(Canvas.ActualWidth)) { Source = canvas });
            overlay.SetBinding(FrameworkElement.HeightProperty, new Binding(nameof(Canvas.ActualHeight)) { Source = canvas });
            // A z-index of 1000 keeps the overlay above the canvas's other children unless one of
            // them sets a higher value.
            Panel.SetZIndex(overlay, 1000);
            canvas.Children.Add(overlay);
        }

        public static void ClearOverlay(Canvas canvas)
        {
            // ToList copies the matches first, because removing from Children while enumerating it
            // would throw.
            foreach (var overlay in canvas.Children.OfType<Border>().Where(b => OverlayTag.Equals(b.Tag)).ToList())
            {
                canvas.Children.Remove(overlay);
            }
        }
    }
}
