using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace LorraLia.ImGuiSdk
{
    internal sealed class UnsafeNative
    {
        public enum SystemMetric
        {
            ScreenWidth = 0,
            ScreenHeight = 1,

            VirtualScreenLeft = 76,
            VirtualScreenTop = 77,
            VirtualScreenWidth = 78,
            VirtualScreenHeight = 79,
        }

        [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
        static extern int GetSystemMetrics(int nIndex);

        public static int GetMetric(SystemMetric metric)
        {
            return GetSystemMetrics((int) metric);
        }

        public static Size GetPrimaryScreenSize()
        {
            var width = GetMetric(SystemMetric.ScreenWidth);
            var height = GetMetric(SystemMetric.ScreenHeight);
            return new Size(width, height);
        }

        /// <summary>
        /// Returns a size large enough to cover both the primary screen and the virtual desktop.
        /// Example: a virtual desktop at left -1920 with width 3840 gives 3840.
        /// </summary>
        public static Size GetOsdOverlaySize()
        {
            var primaryWidth = GetMetric(SystemMetric.ScreenWidth);
            var primaryHeight = GetMetric(SystemMetric.ScreenHeight);

            var virtualWidth = GetMetric(SystemMetric.VirtualScreenWidth);
            var virtualHeight = GetMetric(SystemMetric.VirtualScreenHeight);

            // The virtual size already spans monitors left of or above the primary one.
            // Never smaller than the primary screen, even if the virtual metrics report less.
            return new Size(Math.Max(primaryWidth, virtualWidth), Math.Max(primaryHeight, virtualHeight));
        }
    }
}
