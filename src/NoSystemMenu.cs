using System;
using System.Runtime.InteropServices;

namespace FrameLift
{
    // Removes the system menu from a window's style.
    internal static class NoSystemMenu
    {
        /// <summary>
        /// The Ptr exports exist only in 64-bit user32, hence the size check in Apply.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr Get(IntPtr h, int i);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr Set(IntPtr h, int i, IntPtr v);

        // A 32-bit user32 has only the plain forms; there a LONG is as wide as an IntPtr.
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        private static extern IntPtr Get32(IntPtr h, int i);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern IntPtr Set32(IntPtr h, int i, IntPtr v);

        public static void Apply(IntPtr hwnd)
        {
            const int GWL_STYLE = -16;
            // Clearing this bit also takes away the caption's close, minimize and maximize
            // buttons.
            const long WS_SYSMENU = 0x00080000L;
            // On 32-bit the style comes back sign-extended, so the masked value still fits an
            // IntPtr.
            if (IntPtr.Size == 4)
                Set32(hwnd, GWL_STYLE, new IntPtr(Get32(hwnd, GWL_STYLE).ToInt64() & ~WS_SYSMENU));
            else
                Set(hwnd, GWL_STYLE, new IntPtr(Get(hwnd, GWL_STYLE).ToInt64() & ~WS_SYSMENU));
        }
    }
}
