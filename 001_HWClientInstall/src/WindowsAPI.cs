/*
 * Declares two user32 functions that UninstallWindow calls together to let the user drag the
 * window by its upper part.
 */
using System;
using System.Runtime.InteropServices;

namespace HWClientInstall
{
    public class WindowsAPI
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hwnd, int wMsg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool ReleaseCapture();
        
    }
}
