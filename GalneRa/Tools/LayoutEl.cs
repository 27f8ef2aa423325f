using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalneRa.Tools
{
    /// <summary>
    /// Small pieces of the live page's tiles.
    /// </summary>
    public class LayoutEl
    {
        /// <summary>
        /// The camera's name, placed by the caller at the top right of its tile.
        /// </summary>
        public Viewbox CreateViewbox(string cameraName)
        {
            return new Viewbox
            {
                Height = 20,
                Stretch = Stretch.Uniform,
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = cameraName,
                    Foreground = Brushes.White,
                    Padding = new Thickness(4, 1, 4, 1)
                }
            };
        }
    }
}
