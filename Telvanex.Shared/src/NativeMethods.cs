using System;
using System.Runtime.InteropServices;

namespace Telvanex.Shared
{
    static class NativeMethods
    {        
        /// <summary>
        /// A relative path, resolved by the loader against the application and search directories,
        /// so the DLL must ship in a Lib subfolder.
        /// </summary>
        internal const string NativeMethodsLocation = @"Lib\NativeMethods.dll";

        /// <summary>
        /// The function removes it's first line and it's last line, afterwards rotates it by 90° to the left and copies the result to newArr.
        /// </summary>
        /// <param name="arr">represents the image; pointer to a 2-dimensional array, consisting of three values (red, green, blue) per entry</param>
        /// <param name="newArr">represents the output array; pointer should point to a 2-dimensional arary which is 25% smaller than the arr array</param>
        /// <param name="width">width of the input array</param>
        /// <param name="height">height of the input array</param>
        /// <param name="bpp">bytes per pixel (must be a multiple of 3)</param>
        /// <param name="size">size in bytes of one line of the 2-dimensional array</param>
        /// <returns></returns>
        [DllImport(NativeMethodsLocation, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int RemovePixels(IntPtr arr, IntPtr newArr, int width, int height, int bpp, int size);

        /// <summary>
        /// Modifies arr such that it appears to be zoomed.
        /// </summary>
        /// <param name="arr">Image to be modified.</param>
        /// <param name="frameWidth">width of the image.</param>
        /// <param name="frameHeight">height of the image.</param>
        /// <param name="bpp">bytes per pixel. 3 for color images.</param>
        /// <param name="scaling">should be a multiple of 2</param>
        /// <returns>0 on success.</returns>
        [DllImport(NativeMethodsLocation, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Zoom(IntPtr arr, int frameWidth, int frameHeight, int bpp, double scaling);

        /// <summary>
        /// Flips the image horizontally, vertically or does not flip it depending on the mode.
        /// </summary>
        /// <param name="arr">Image to be modified.</param>
        /// <param name="frameWidth">width of the image.</param>
        /// <param name="frameHeight">height of the image.</param>
        /// <param name="bpp">bytes per pixel. 3 for color images.</param>
        /// <param name="mode">can be 0, 1 or 3. If mode is 2 or larger 0 or 1 will be substituted by calculating mode % 2</param>
        /// <returns></returns>
        [DllImport(NativeMethodsLocation, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Flip(IntPtr arr, int frameWidth, int frameHeight, int bpp, int mode);

        /// <summary>
        /// Rotates the image by multiple of 90 degrees clockwise depending on mode.
        /// </summary>
        /// <param name="arr">Image to be modified.</param>
        /// <param name="frameWidth">width of the image.</param>
        /// <param name="frameHeight">height of the image.</param>
        /// <param name="bpp">bytes per pixel. 3 for color images.</param>
        /// <param name="mode">can be 0, 1, 2 or 3. If mode is 4 or larger mode will be substituted by calculating mode % 4</param>
        /// <returns></returns>
        [DllImport(NativeMethodsLocation, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Rotate(IntPtr arr, int frameWidth, int frameHeight, int bpp, int mode);

        /// <summary>
        /// Win32 RtlMoveMemory copies count bytes and handles overlapping ranges. No bounds are
        /// checked, so count must not exceed either buffer. It ties this code to Windows.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static extern void CopyMemory(IntPtr dest, IntPtr src, uint count);
    }
}
