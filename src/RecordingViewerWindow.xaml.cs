/*
 * Plays a recorded animated GIF or video in a window sized to its poster image, with play/pause,
 * stop, a position slider, zoom, copy and save. For a GIF, Loaded decodes the file on a background
 * task; then a timer copies each frame's pixels into one WriteableBitmap and re-times itself from
 * that frame's delay. For a video, the player plays the file and a 100 ms timer polls its position
 * into the slider. Both paths share isPlaying, which SetPlaying keeps in step with the button, and
 * isUpdatingTimeline, which stops code-driven slider moves from seeking. On close, timers stop,
 * handlers detach, and the decoded GIF and the recording are disposed, waiting for a decode that
 * is still running.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;
using Image = SixLabors.ImageSharp.Image;

namespace BetterScreenShot;

public partial class RecordingViewerWindow : Window
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

    /// <summary>
    /// Attribute id given to DwmSetWindowAttribute to switch the title bar between dark and light
    /// drawing.
    /// </summary>
    private const int DwmwaUseImmersiveDarkMode = 20;
    /// <summary>
    /// Space the window adds around the media; CalculateWindowSize removes these paddings before
    /// applying the aspect ratio and adds them back afterwards.
    /// </summary>
    private const double HorizontalWindowPadding = 32;
    private const double VerticalWindowPadding = 176;

    /// <summary>
    /// Owned by this window and disposed when it closes, possibly later on a pool thread if a GIF
    /// decode is still running.
    /// </summary>
    private readonly TemporaryScreenshot recording;
    private readonly RecordingFormat format;
    private readonly DispatcherTimer gifTimer = new();
    private readonly DispatcherTimer videoTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Kept so that Closed can dispose an image whose decode finishes after the window has gone.
    /// </summary>
    private Task<Image<Bgra32>>? gifLoadTask;
    private Image<Bgra32>? gif;
    private WriteableBitmap? gifBitmap;
    /// <summary>
    /// Reused frame buffer of width × height × 4 BGRA bytes, allocated once the GIF size is known.
    /// </summary>
    private byte[] gifPixels = Array.Empty<byte>();
    private int gifFrame;
    private bool isPlaying;
    private bool isClosed;
    /// <summary>
    /// Set while code moves the slider, so PositionSlider_ValueChanged does not treat the move as a
    /// user seek.
    /// </summary>
    private bool isUpdatingTimeline;

    internal RecordingViewerWindow(TemporaryScreenshot recording, RecordingFormat format, BitmapSource poster)
    {
        InitializeComponent();
        this.recording = recording;
        this.format = format;
        PosterImage.Source = poster;
        System.Windows.Size size = CalculateWindowSize(poster.PixelWidth, poster.PixelHeight, SystemParameters.WorkArea);
        Width = size.Width;
        Height = size.Height;
        Title = format == RecordingFormat.Video ? "Video recording" : "Animated GIF";
        ApplyTheme();
        // Advances one frame and wraps, e.g. frame 9 of 10 goes back to 0; ShowGifFrame resets the
        // interval for the new frame.
        gifTimer.Tick += (_, _) => ShowGifFrame((gifFrame + 1) % gif!.Frames.Count);
        videoTimer.Tick += (_, _) => UpdateVideoTimeline();
        Loaded += RecordingViewerWindow_Loaded;
        // The window handle is still zero when ApplyTheme runs in the constructor, so the title
        // bar is themed again once the handle exists.
        SourceInitialized += RecordingViewerWindow_SourceInitialized;
        Closed += RecordingViewerWindow_Closed;
        ThemePreferenceService.Changed += ThemePreference_Changed;
        SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;
    }

    /// <summary>
    /// Fits the window to the image within 420–1100 by 300–780 and the work area less 64. Example:
    /// 1920×1080 in a 1920×1040 area gives maxWidth 1100 and maxHeight 780; width clamps to 1100,
    /// height = 1068 / 1.778 + 176 = 776.75, which fits.
    /// </summary>
    internal static System.Windows.Size CalculateWindowSize(int pixelWidth, int pixelHeight, Rect workArea)
    {
        if (pixelWidth <= 0) throw new ArgumentOutOfRangeException(nameof(pixelWidth));
        if (pixelHeight <= 0) throw new ArgumentOutOfRangeException(nameof(pixelHeight));
        double maxWidth = Math.Max(420, Math.Min(1100, workArea.Width - 64));
        double maxHeight = Math.Max(300, Math.Min(780, workArea.Height - 64));
        double aspectRatio = (double)pixelWidth / pixelHeight;
        double width = Math.Clamp(pixelWidth + HorizontalWindowPadding, 420, maxWidth);
        double height = (width - HorizontalWindowPadding) / aspectRatio + VerticalWindowPadding;
        // Too tall: refit from the height. Example: 400×1000 gives width 432 and height 1176, so
        // the height becomes 780 and the width 604 × 0.4 + 32 = 273.6, which clamps up to 420.
        if (height > maxHeight)
        {
            height = maxHeight;
            width = Math.Clamp((height - VerticalWindowPadding) * aspectRatio + HorizontalWindowPadding, 420, maxWidth);
        }
        // The final clamp lifts short, wide images to the 300 minimum height.
        return new System.Windows.Size(width, Math.Clamp(height, 300, maxHeight));
    }

    private void ApplyTheme()
    {
        AppTheme theme = ThemePreferenceService.CurrentTheme;
        ThemeIconService.ApplyViewerTheme(Resources, theme);
        Icon = ThemeIconService.CreateScanIcon(theme);
        ApplyTitleBarTheme(theme);
    }

    private void RecordingViewerWindow_SourceInitialized(object? sender, EventArgs e) =>
        ApplyTitleBarTheme(ThemePreferenceService.CurrentTheme);

    private void ApplyTitleBarTheme(AppTheme theme)
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Before SourceInitialized there is no handle, so nothing is applied yet.
        if (handle == IntPtr.Zero) return;
        int enableDarkMode = theme == AppTheme.Dark ? 1 : 0;
        // The returned HRESULT is ignored, so an unsupported Windows build simply keeps its
        // default title bar.
        _ = DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref enableDarkMode, sizeof(int));
    }

    /// <summary>
    /// Posted to the dispatcher so resources and the icon are changed on the window's thread;
    /// SystemEvents can raise from its own thread.
    /// </summary>
    private void ThemePreference_Changed() =>
        Dispatcher.BeginInvoke(ApplyTheme);

    private void SystemEvents_UserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category is UserPreferenceCategory.Color or
            UserPreferenceCategory.General or
            UserPreferenceCategory.VisualStyle)
        {
            ThemePreference_Changed();
        }
    }

    /// <summary>
    /// async void handler: any load or decode failure lands in the catch, which shows an error and
    /// closes the window.
    /// </summary>
    private async void RecordingViewerWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            if (format == RecordingFormat.Gif)
            {
                // ??= reuses a decode already started, so Loaded firing again does not start a
                // second one.
                gifLoadTask ??= Task.Run(() => Image.Load<Bgra32>(recording.FilePath));
                gif = await gifLoadTask;
                // The window may have closed during the decode; the image is then not shown.
                if (isClosed)
                {
                    gif.Dispose();
                    return;
                }
                gifBitmap = new WriteableBitmap(gif.Width, gif.Height, 96, 96, PixelFormats.Bgra32, null);
                // checked makes an oversized frame throw here, reaching the error dialog, instead
                // of allocating a wrapped-around length.
                gifPixels = new byte[checked(gif.Width * gif.Height * 4)];
                GifImage.Source = gifBitmap;
                PosterImage.Visibility = Visibility.Hidden;
                PlaybackStatus.Visibility = Visibility.Collapsed;
                PlayPauseButton.IsEnabled = true;
                StopButton.IsEnabled = true;
                PositionSlider.IsEnabled = true;
                // For GIFs the slider works in frame indices, 0 to count − 1.
                PositionSlider.Maximum = gif.Frames.Count - 1;
                // Frame 0 is drawn before the timer starts, so the first tick already has that
                // frame's delay as its interval.
                SetPlaying(true);
                ShowGifFrame(0);
                gifTimer.Start();
            }
            else
            {
                VideoPlayer.Source = new Uri(recording.FilePath);
                VideoPlayer.Play();
            }
        }
        catch (Exception exception)
        {
            AppDialog.ShowError(this, "Could not play recording", "Close this window and try opening it again.",
                exception.Message);
            Close();
        }
    }

    /// <summary>
    /// Draws one frame through the shared buffer and bitmap, then records it as current for the
    /// tick handler. GIF delays are in hundredths of a second, so × 10 gives milliseconds, with a
    /// floor of 20 ms: a delay of 0 or 1 plays at 20 ms, and 5 plays at 50 ms.
    /// </summary>
    private void ShowGifFrame(int index)
    {
        var frame = gif!.Frames[index];
        frame.CopyPixelDataTo(gifPixels);
        gifBitmap!.WritePixels(new Int32Rect(0, 0, gif.Width, gif.Height), gifPixels, gif.Width * 4, 0);
        gifFrame = index;
        gifTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(20, frame.Metadata.GetGifMetadata().FrameDelay * 10));
        isUpdatingTimeline = true;
        PositionSlider.Value = index;
        TimeText.Text = $"Frame {index + 1} / {gif.Frames.Count}";
        isUpdatingTimeline = false;
    }

    private void Video_MediaOpened(object sender, RoutedEventArgs e)
    {
        // Media events can still arrive after close; the guard keeps them from restarting the
        // timer.
        if (isClosed) return;
        PosterImage.Visibility = Visibility.Collapsed;
        PlaybackStatus.Visibility = Visibility.Collapsed;
        // The slider stays disabled here; UpdateVideoTimeline enables it once a positive duration
        // is known.
        PlayPauseButton.IsEnabled = true;
        StopButton.IsEnabled = true;
        SetPlaying(true);
        videoTimer.Start();
        UpdateVideoTimeline();
    }

    private void Video_MediaEnded(object sender, RoutedEventArgs e)
    {
        if (!isClosed) StopPlayback();
    }

    private void Video_MediaFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        if (isClosed) return;
        PlayPauseButton.IsEnabled = false;
        StopButton.IsEnabled = false;
        PositionSlider.IsEnabled = false;
        videoTimer.Stop();
        PlaybackStatus.Text = $"Could not play video: {e.ErrorException.Message}";
        PlaybackStatus.Visibility = Visibility.Visible;
    }

    private void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (format == RecordingFormat.Video)
        {
            if (isPlaying) VideoPlayer.Pause();
            else VideoPlayer.Play();
        }
        else if (isPlaying)
        {
            gifTimer.Stop();
        }
        else
        {
            gifTimer.Start();
        }
        // The flag flips after the player or timer acts, because each branch reads the old value.
        SetPlaying(!isPlaying);
    }

    private void Stop_Click(object sender, RoutedEventArgs e) => StopPlayback();

    /// <summary>
    /// Rewinds to the start and leaves playback paused: position 0 for video, frame 0 with the
    /// timer stopped for a GIF.
    /// </summary>
    private void StopPlayback()
    {
        if (format == RecordingFormat.Video)
        {
            VideoPlayer.Pause();
            VideoPlayer.Position = TimeSpan.Zero;
            UpdateVideoTimeline();
        }
        else
        {
            gifTimer.Stop();
            ShowGifFrame(0);
        }
        SetPlaying(false);
    }

    private void SetPlaying(bool playing)
    {
        isPlaying = playing;
        PlayPauseButton.Content = isPlaying ? "Pause" : "Play";
        PlayPauseButton.SetValue(System.Windows.Automation.AutomationProperties.NameProperty, isPlaying ? "Pause recording" : "Play recording");
    }

    private void PositionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The handler can run while the XAML is still loading, before PositionSlider is assigned;
        // it also ignores code-driven moves and a disabled slider.
        if (PositionSlider is null || isUpdatingTimeline || !PositionSlider.IsEnabled) return;
        if (format == RecordingFormat.Video)
        {
            // For video the slider value is in milliseconds.
            VideoPlayer.Position = TimeSpan.FromMilliseconds(PositionSlider.Value);
            UpdateVideoTimeline();
        }
        else if (gif is not null)
        {
            ShowGifFrame(Math.Clamp((int)Math.Round(PositionSlider.Value), 0, gif.Frames.Count - 1));
        }
    }

    private void UpdateVideoTimeline()
    {
        // Sets up the slider the first time the duration is known, with its maximum in
        // milliseconds; a zero-length video keeps it disabled.
        if (!PositionSlider.IsEnabled && VideoPlayer.NaturalDuration.HasTimeSpan)
        {
            PositionSlider.Maximum = VideoPlayer.NaturalDuration.TimeSpan.TotalMilliseconds;
            PositionSlider.IsEnabled = PositionSlider.Maximum > 0;
        }
        if (!PositionSlider.IsEnabled) return;

        TimeSpan position = VideoPlayer.Position;
        isUpdatingTimeline = true;
        PositionSlider.Value = Math.Clamp(position.TotalMilliseconds, 0, PositionSlider.Maximum);
        TimeText.Text = $"{FormatTime(position)} / {FormatTime(VideoPlayer.NaturalDuration.TimeSpan)}";
        isUpdatingTimeline = false;
    }

    /// <summary>
    /// Minutes are not wrapped at 60: 125.4 s shows as 2:05, and 65 minutes as 65:00.
    /// </summary>
    private static string FormatTime(TimeSpan time) => $"{(int)time.TotalMinutes}:{time.Seconds:00}";

    /// <summary>
    /// Zoom moves in steps of 1.25; from 1, zooming out gives 0.8, 0.64, 0.512, then clamps at 0.5.
    /// </summary>
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => SetZoom(RecordingScale.ScaleX / 1.25);
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => SetZoom(RecordingScale.ScaleX * 1.25);
    private void Fit_Click(object sender, RoutedEventArgs e) => SetZoom(1);
    private void SetZoom(double zoom) =>
        RecordingScale.ScaleX = RecordingScale.ScaleY = Math.Clamp(zoom, 0.5, 3);

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        string? trackedCopy = null;
        try
        {
            // The clipboard gets a separate copy of the file, which is deleted if setting the
            // clipboard fails.
            trackedCopy = ScreenshotFileService.CopyRecordingForClipboard(recording.FilePath);
            System.Windows.Clipboard.SetFileDropList([trackedCopy]);
        }
        catch (Exception exception)
        {
            if (trackedCopy is not null) ScreenshotFileService.TryDelete(trackedCopy);
            AppDialog.ShowError(this, "Could not copy recording", "Try copying the recording again.", exception.Message);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ScreenshotFileService.SaveRecordingAs(recording.FilePath, this);
        }
        catch (Exception exception)
        {
            AppDialog.ShowError(this, "Could not save recording", "Choose another location and try again.", exception.Message);
        }
    }

    private void RecordingViewerWindow_Closed(object? sender, EventArgs e)
    {
        isClosed = true;
        gifTimer.Stop();
        videoTimer.Stop();
        VideoPlayer.Close();
        ThemePreferenceService.Changed -= ThemePreference_Changed;
        SystemEvents.UserPreferenceChanged -= SystemEvents_UserPreferenceChanged;
        // The handlers wired in the constructor are all removed so the static theme and
        // SystemEvents events no longer hold this window.
        Closed -= RecordingViewerWindow_Closed;
        SourceInitialized -= RecordingViewerWindow_SourceInitialized;
        // Exactly one owner disposes the image: the field once it is shown, the finished task's
        // result if Loaded never took it, or a continuation for a decode still running.
        if (gif is not null)
        {
            gif.Dispose();
        }
        else if (gifLoadTask is { IsCompletedSuccessfully: true })
        {
            gifLoadTask.Result.Dispose();
        }
        else if (gifLoadTask is { IsCompleted: false })
        {
            // The recording is disposed only after the decode that reads its file has ended, so
            // the early return skips the disposal below.
            _ = gifLoadTask.ContinueWith(task =>
            {
                if (task.IsCompletedSuccessfully) task.Result.Dispose();
                recording.Dispose();
            }, TaskScheduler.Default);
            return;
        }
        recording.Dispose();
    }
}
