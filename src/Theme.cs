/*
 * Fixed color palette for the dark interface: light text colors over dark navy backgrounds, with a
 * red accent that the trend chart uses for systolic values.
 */
using System.Drawing;

namespace MaestroPressure
{
    internal static class Theme
    {
        public static readonly Color Ink = Color.FromArgb(238, 243, 251);
        public static readonly Color Muted = Color.FromArgb(173, 190, 210);
        public static readonly Color Blue = Color.FromArgb(33, 90, 125);
        public static readonly Color Background = Color.FromArgb(11, 19, 33);
        public static readonly Color Panel = Color.FromArgb(20, 34, 54);
        public static readonly Color Pale = Color.FromArgb(32, 52, 76);
        public static readonly Color Red = Color.FromArgb(255, 150, 157);
        public static readonly Color Sidebar = Color.FromArgb(16, 30, 49);
    }
}
