/*
 * Wraps a few user32 calls: reading a key's asynchronous state, checking window visibility, and
 * loading cursor files from the application's data directory as Windows Forms cursors.
 */
using RobotStudio.API.Internal;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RobotStudio.Services.Graphics
{
    internal static class Win32
    {
        public const int ERROR_SUCCESS = 0;

        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(int vKey);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern IntPtr LoadImage([In] IntPtr hinst, [In] string lpszName, [In] uint uType, [In] int cxDesired, [In] int cyDesired, [In] uint fuLoad);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern bool IsWindowVisible(IntPtr hWnd);
        
        /// <summary>
        /// Looks for the file in the Graphics\Cursors folder under ApiConfiguration.DataDirectory
        /// and hands the handle that LoadImage returns to the Cursor constructor; if the load
        /// fails, LoadImage returns a zero handle.
        /// </summary>
        public static Cursor LoadCursor(string fn)
        {
            string curPath = Path.Combine(ApiConfiguration.DataDirectory, "Graphics", "Cursors", fn);
            return new Cursor(LoadImage(IntPtr.Zero, curPath, 2u, 0, 0, 80u));
        }
    }
}
