/*
 * Starts the program in one of three modes chosen from the command-line arguments: installing,
 * opening recordings in the viewer, or showing the main window and opening images in the editor.
 * App_Startup gets the paths from ImportedImageService.GetLaunchPaths and sends them down the
 * chosen branch. A recording is first copied to the temporary folder and given a poster image: a
 * GIF's is loaded directly, and a video's first frame is rendered through a MediaPlayer.
 * Installation copies the program's folder, adds a Start menu shortcut through the WScript.Shell
 * COM object, starts the installed copy and closes its own window.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BetterScreenShot;

/// <summary>
/// BetterScreenShot.exe [image ...] shows the main window and opens each image in the editor;
/// --recording FILE ... opens each recording in the viewer; --install installs this copy.
/// </summary>
public partial class App : Application
{
    private async void App_Startup(object sender, StartupEventArgs e)
    {
        var paths = ImportedImageService.GetLaunchPaths(e.Args);
        // --install is tested first, so it wins when --recording or image paths are also given;
        // the paths found above go unused on that branch.
        if (e.Args.Contains("--install", StringComparer.OrdinalIgnoreCase))
        {
            await InstallAsync();
            return;
        }

        if (e.Args.Contains("--recording", StringComparer.OrdinalIgnoreCase))
        {
            foreach (var path in paths)
            {
                try
                {
                    // Recordings open one after another, and a failure is reported without
                    // stopping the loop, so the remaining paths are still tried.
                    await OpenRecordingAsync(path);
                }
                catch (Exception exception)
                {
                    // With no window of its own to own the dialog, a failed recording brings up the
                    // main window.
                    AppDialog.ShowError(ShowMainWindow(), "Could not open recording", "Check that the file is a GIF or a video and try again.", exception.Message);
                }
            }
            // A start without paths would otherwise run with no window.
            if (Windows.Count == 0) ShowMainWindow();
            return;
        }

        // The main window is shown before any image opens, so it exists to own an error dialog.
        var main = ShowMainWindow();
        foreach (var path in paths)
        {
            try
            {
                ImportedImageService.OpenEditor(path);
            }
            catch (Exception exception)
            {
                AppDialog.ShowError(main, "Could not open image", "Check that the file is a supported image and try again.", exception.Message);
            }
        }
    }

    private MainWindow ShowMainWindow()
    {
        // An existing MainWindow is reused; when Application.MainWindow is empty or holds another
        // kind of window, such as a viewer WPF made main on its own, a new one is created and
        // becomes the main window.
        if (MainWindow is not MainWindow main)
        {
            main = new MainWindow();
            MainWindow = main;
        }
        main.Show();
        return main;
    }

    /// <summary>
    /// The viewer deletes its recording when it closes, so it is given a temporary copy.
    /// </summary>
    private static async Task OpenRecordingAsync(string path)
    {
        // Only the extension decides the format: ".gif" in any case is a GIF, and anything else,
        // including no extension, is treated as video.
        var format = Path.GetExtension(path).Equals(".gif", StringComparison.OrdinalIgnoreCase) ? RecordingFormat.Gif : RecordingFormat.Video;
        var directory = Path.Combine(Path.GetTempPath(), "BetterScreenShot");
        Directory.CreateDirectory(directory);
        // The GUID keeps copies of the same recording apart, and the original extension is kept so
        // the media player still recognises the file.
        var copy = Path.Combine(directory, $"recording_{Guid.NewGuid():N}{Path.GetExtension(path)}");
        File.Copy(path, copy);
        var recording = new TemporaryScreenshot(copy, path);
        try
        {
            var poster = format == RecordingFormat.Gif ? ScreenshotCaptureService.LoadFullImage(copy) : await RenderFirstFrameAsync(copy);
            new RecordingViewerWindow(recording, format, poster).Show();
        }
        catch
        {
            // No viewer took ownership of the copy, so it is disposed here before the error
            // reaches the caller's dialog.
            recording.Dispose();
            throw;
        }
    }

    private static async Task<BitmapSource> RenderFirstFrameAsync(string path)
    {
        var player = new MediaPlayer { ScrubbingEnabled = true, IsMuted = true };
        // Running continuations asynchronously keeps the code after the await out of the
        // MediaOpened and MediaFailed handlers.
        var opened = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        player.MediaOpened += (_, _) => opened.TrySetResult();
        player.MediaFailed += (_, failure) => opened.TrySetException(failure.ErrorException);
        try
        {
            player.Open(new Uri(path));
            await opened.Task;
            player.Pause();
            // The player is paused and sent to zero so the frame drawn below is the first one
            // rather than wherever playback reached.
            player.Position = TimeSpan.Zero;
            // With scrubbing on, the paused player decodes the frame at the position shortly after
            // the seek.
            await Task.Delay(250);
            // A zero natural size, as with media that has no video, becomes 1 so
            // RenderTargetBitmap gets a positive size; such media gives a 1x1 poster.
            int width = Math.Max(1, player.NaturalVideoWidth), height = Math.Max(1, player.NaturalVideoHeight);
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
                context.DrawVideo(player, new Rect(0, 0, width, height));
            // At 96 DPI one device-independent unit is one pixel, so the bitmap matches the
            // video's natural size exactly.
            var frame = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            frame.Render(visual);
            // Freezing makes the bitmap read-only, so it stays usable after the player is closed
            // below.
            frame.Freeze();
            return frame;
        }
        finally
        {
            player.Close();
        }
    }

    /// <summary>
    /// Copies this program's folder to %LocalAppData%\Programs\BetterScreenShot, adds a Start menu
    /// shortcut, starts the installed copy and closes.
    /// </summary>
    private async Task InstallAsync()
    {
        var window = new InstallationWindow();
        MainWindow = window;
        window.Show();
        try
        {
            var source = AppContext.BaseDirectory;
            var target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "BetterScreenShot");
            window.SetStatus("Copying files…");
            // Copying runs on a pool thread so the window keeps repainting its status text
            // meanwhile.
            await Task.Run(() => CopyDirectory(source, target));
            window.SetStatus("Adding the Start menu shortcut…");
            // The installed executable keeps the running file's name.
            var executable = Path.Combine(target, Path.GetFileName(Environment.ProcessPath!));
            var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "BetterScreenShot.lnk");
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            var link = shell.CreateShortcut(shortcut);
            link.TargetPath = executable;
            link.WorkingDirectory = target;
            link.Save();
            window.SetStatus("Starting BetterScreenShot…");
            // The installed copy is started without arguments, so it opens the main window.
            Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = target, UseShellExecute = false });
        }
        catch (Exception exception)
        {
            // A failure at any step reports it and skips the remaining steps; the window is closed
            // either way.
            AppDialog.ShowError(window, "Installation failed", "BetterScreenShot could not be installed. Close other copies of it and try again.", exception.Message);
        }
        window.Close();
    }

    private static void CopyDirectory(string source, string target)
    {
        source = Path.GetFullPath(source);
        target = Path.GetFullPath(target);
        // Running the installed copy with --install again has nothing to copy.
        if (string.Equals(source.TrimEnd(Path.DirectorySeparatorChar), target.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) return;
        // Every subfolder, empty ones included, is created before any file is copied, so each
        // file's parent folder already exists.
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, directory)));
        // Covers a source with no subfolders, where the loop above creates nothing.
        Directory.CreateDirectory(target);
        // Existing files are overwritten, while files found only in the target stay.
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(target, Path.GetRelativePath(source, file)), overwrite: true);
    }
}
