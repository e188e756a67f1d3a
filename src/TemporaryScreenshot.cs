namespace BetterScreenShot;

/// <summary>
/// A capture or an editing copy in the temp folder. SourcePath is the imported original, null for
/// a capture; Dispose deletes only FilePath, never the original.
/// </summary>
internal sealed class TemporaryScreenshot(string filePath, string? sourcePath) : IDisposable
{
    private int disposed;

    public string FilePath { get; } = filePath;
    public string? SourcePath { get; } = sourcePath;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 0) ScreenshotFileService.TryDelete(FilePath);
    }
}
