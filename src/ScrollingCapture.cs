using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace BetterScreenShot;

/// <summary>
/// Captures a region while scrolling the window under it one wheel step at a time, until a frame
/// adds nothing or MaxFrames is reached.
/// </summary>
internal static class ScrollingCapture
{
    private const int MaxFrames = 100;
    private const int WheelStepDown = -120;
    private const uint InputMouse = 0;
    private const uint MouseEventWheel = 0x0800;
    // Long enough for smooth scrolling in browsers to settle before the next frame is taken.
    private static readonly TimeSpan ScrollDelay = TimeSpan.FromMilliseconds(350);

    internal static async Task<(string FilePath, BitmapSource Preview)> RunAsync(Rectangle area)
    {
        var stitcher = new ScrollingStitcher(area.Width, area.Height);
        stitcher.Add(Grab(area), area.Width * 4);
        // The wheel goes to the window under the cursor.
        SetCursorPos(area.Left + area.Width / 2, area.Top + area.Height / 2);
        for (int frame = 1; frame < MaxFrames; frame++)
        {
            var wheel = new Input { Type = InputMouse, Mouse = new MouseInput { MouseData = WheelStepDown, Flags = MouseEventWheel } };
            SendInput(1, [wheel], Marshal.SizeOf<Input>());
            await Task.Delay(ScrollDelay);
            if (!stitcher.Add(Grab(area), area.Width * 4)) break;
        }
        return ScreenshotCaptureService.SaveScrollingCapture(stitcher);
    }

    /// <summary>
    /// The region's pixels as 4-byte BGRA rows, width * 4 bytes apart.
    /// </summary>
    private static byte[] Grab(Rectangle area)
    {
        using var bitmap = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppRgb);
        using (var graphics = Graphics.FromImage(bitmap))
            graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);
        var bits = bitmap.LockBits(new Rectangle(Point.Empty, area.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            // With four bytes a pixel the stride is the width times four, so the rows copy as one block.
            var pixels = new byte[area.Width * 4 * area.Height];
            Marshal.Copy(bits.Scan0, pixels, 0, pixels.Length);
            return pixels;
        }
        finally
        {
            bitmap.UnlockBits(bits);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public MouseInput Mouse;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int X;
        public int Y;
        public int MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] private static extern uint SendInput(uint count, Input[] inputs, int size);
}
