/*
 * P/Invoke declarations for drawing a layered window from a GDI memory device context through
 * UpdateLayeredWindow, with the flag constants and structs that call takes. In Win32, GetDC is
 * paired with ReleaseDC, CreateCompatibleDC with DeleteDC, and each created GDI object with
 * DeleteObject.
 */
using System;
using System.Runtime.InteropServices;

namespace SupportLibrary.Win32
{
    public class cWin32
    {


        /// <summary>
        /// dwFlags values: ULW_ALPHA makes UpdateLayeredWindow blend with the BLENDFUNCTION, and
        /// ULW_COLORKEY treats crKey as the transparent colour.
        /// </summary>
        public const Int32 ULW_COLORKEY = 0x00000001;
        public const Int32 ULW_ALPHA = 0x00000002;
        public const Int32 ULW_OPAQUE = 0x00000004;

        /// <summary>
        /// With AlphaFormat set to AC_SRC_ALPHA, the source bitmap needs per-pixel alpha
        /// premultiplied into its colour channels.
        /// </summary>
        public const byte AC_SRC_OVER = 0x00;
        public const byte AC_SRC_ALPHA = 0x01;

        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error report why a call returned
        /// Bool.False.
        /// </summary>
        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern Bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref Point pptDst, ref Size psize, IntPtr hdcSrc, ref Point pprSrc, Int32 crKey, ref BLENDFUNCTION pblend, Int32 dwFlags);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern Int32 ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern IntPtr CreateCompatibleDC(IntPtr hDC);

        [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern Bool DeleteDC(IntPtr hdc);

        /// <summary>
        /// Returns the object previously selected into the DC, which goes back in before the DC or
        /// the selected object is deleted.
        /// </summary>
        [DllImport("gdi32.dll", ExactSpelling = true)]
        public static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);

        [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern Bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// A C# struct is sequential by default, matching the Win32 POINT and SIZE layout of two
        /// 32-bit integers.
        /// </summary>
        public struct Point
        {
            public Int32 x;
            public Int32 y;
            public Point(Int32 x, Int32 y)
            {
                this.x = x;
                this.y = y;
            }
        }

        public struct Size
        {
            public Int32 cx;
            public Int32 cy;
            public Size(Int32 cx, Int32 cy)
            {
                this.cx = cx;
                this.cy = cy;
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ARGB
        {
            /// <summary>
            /// The fields run blue, green, red, alpha, which is the in-memory byte order of a
            /// little-endian 32-bit 0xAARRGGBB pixel.
            /// </summary>
            public byte Blue;
            public byte Green;
            public byte Red;
            public byte Alpha;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BLENDFUNCTION
        {
            /// <summary>
            /// BlendOp takes AC_SRC_OVER and BlendFlags must be 0. SourceConstantAlpha scales the
            /// opacity of the whole image from 0 to 255.
            /// </summary>
            public byte BlendOp;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public byte AlphaFormat;
        }

        /// <summary>
        /// A Win32 BOOL is a 32-bit integer where any nonzero value means success, so test results
        /// against Bool.False rather than Bool.True.
        /// </summary>
        public enum Bool
        {
            False = 0,
            True = 1
        }

    }
}
