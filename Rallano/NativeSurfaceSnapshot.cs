/*
 * Captures a window's client area into a WriteableBitmap through GDI, returning null whenever the
 * window, a device context or the bitmap cannot be had. Capture sizes a 32-bit top-down DIB
 * section from the client rectangle and selects it into a memory DC. It copies the screen pixels
 * into it, then asks the window to print itself over them with WM_PRINT. The raw bytes are copied
 * out with alpha forced opaque and written into the bitmap's pixel buffer. Every GDI object it
 * creates is released in a finally block, in the reverse order of creation.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Rallano;

internal static class NativeSurfaceSnapshot
{
    private const uint DibRgb = 0;
    private const uint SrcCopy = 0x00CC0020;
    private const uint PrintClient = 0x00000004;
    private const uint PrintChildren = 0x00000010;
    private const uint PrintOwned = 0x00000020;
    /// <summary>
    /// The three print flags are OR-ed into the WM_PRINT lparam so the window draws its client
    /// area, its child windows and its owned windows.
    /// </summary>
    private const uint WmPrint = 0x0317;

    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr hwnd, out NativeRect rect);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hwnd, uint message, IntPtr wparam, IntPtr lparam);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr value);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateDIBSection(
        IntPtr dc, ref BitmapInfo info, uint usage, out IntPtr bits, IntPtr section, uint offset);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(
        IntPtr destination, int x, int y, int width, int height,
        IntPtr source, int sourceX, int sourceY, uint operation);

    public static WriteableBitmap? Capture(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero || !GetClientRect(hwnd, out var rect)) return null;
        var width = rect.Right - rect.Left;
        var height = rect.Bottom - rect.Top;
        // A client area under 2 pixels on either side, such as 1 by 300, is treated as nothing to
        // capture.
        if (width < 2 || height < 2) return null;

        var screen = GetDC(hwnd);
        if (screen == IntPtr.Zero) return null;
        var memory = CreateCompatibleDC(screen);
        if (memory == IntPtr.Zero) { ReleaseDC(hwnd, screen); return null; }

        var info = new BitmapInfo
        {
            Header = new BitmapInfoHeader
            {
                Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
                Width = width,
                Height = -height,
                Planes = 1,
                BitCount = 32,
            }
        };
        // The pixel memory behind bits belongs to the section, so it stays valid only until
        // DeleteObject runs in the finally block.
        var bitmap = CreateDIBSection(memory, ref info, DibRgb, out var bits, IntPtr.Zero, 0);
        if (bitmap == IntPtr.Zero || bits == IntPtr.Zero)
        {
            DeleteDC(memory); ReleaseDC(hwnd, screen); return null;
        }

        // The bitmap that was selected before is kept so it can be put back before the new bitmap
        // is deleted, since GDI will not delete a bitmap still selected into a DC.
        var previous = SelectObject(memory, bitmap);
        try
        {
            // An early return here still runs the finally block, which releases the DCs and the
            // bitmap. The screen copy goes first, so what the window prints over it is kept.
            if (!BitBlt(memory, 0, 0, width, height, screen, 0, 0, SrcCopy)) return null;
            SendMessage(hwnd, WmPrint, memory, new IntPtr(
                PrintClient | PrintChildren | PrintOwned));

            // Four bytes per pixel, so 800 by 600 gives 1,920,000; an overflow throws and is
            // caught below as a null result.
            var byteCount = checked(width * height * 4);
            var pixels = new byte[byteCount];
            Marshal.Copy(bits, pixels, 0, byteCount);
            // GDI drawing leaves the fourth byte of each BGRA pixel unset, so every alpha byte is
            // forced to 255 to keep the image from coming out transparent.
            for (var index = 3; index < pixels.Length; index += 4) pixels[index] = 255;

            var output = new WriteableBitmap(width, height);
            using var buffer = output.PixelBuffer.AsStream();
            buffer.Write(pixels, 0, pixels.Length);
            return output;
        }
        catch
        {
            // Any exception, including the overflow check above, yields null rather than reaching
            // the caller.
            return null;
        }
        finally
        {
            SelectObject(memory, previous);
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(hwnd, screen);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public uint Size;
        public int Width, Height;
        public ushort Planes, BitCount;
        public uint Compression, SizeImage;
        public int XPelsPerMeter, YPelsPerMeter;
        public uint ClrUsed, ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfo
    {
        public BitmapInfoHeader Header;
        /// <summary>
        /// Space for the single color table entry that follows the header in a BITMAPINFO; it is
        /// unused for 32-bit RGB.
        /// </summary>
        public uint Colors;
    }
}
