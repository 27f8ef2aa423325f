// Stand-in for LibVLCSharp.WPF's VideoView, which NuGet does not serve here. It is a plain
// ContentControl that holds the MediaPlayer it is given and shows its Content; it draws no video.
// On Windows, replace this project with the real LibVLCSharp.WPF package to see the picture.
using System;
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF
{
    public class VideoView : ContentControl, IDisposable
    {
        public MediaPlayer MediaPlayer { get; set; }

        public void Dispose()
        {
            MediaPlayer = null;
        }
    }
}
