/*
 * Plain data holder pairing a screen index with a camera index.
 */
using System;

namespace GalneRa.Configurations
{
    internal class ScreenInfo
    {
        public int Index { get; set; }
        public int CameraIndex { get; set; }
    }
}
