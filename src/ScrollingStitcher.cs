namespace BetterScreenShot;

/// <summary>
/// Joins successive frames of one screen region, each scrolled a little further, into one tall
/// image held as a list of BGRA rows. No WPF or System.Drawing here, so the tests run it on Linux.
/// </summary>
internal sealed class ScrollingStitcher(int width, int frameHeight)
{
    // A shift is accepted when less than this share of the overlapping rows differ, which allows
    // for a hover highlight or a blinking caret that changed between the frames.
    private const double MaxMismatch = 0.125;

    private readonly List<byte[]> rows = [];
    private int[] lastHashes = [];

    public int Width { get; } = width;

    public int Height => rows.Count;

    public void CopyRow(int y, byte[] row) => rows[y].CopyTo(row, 0);

    /// <summary>
    /// Adds a frame of the region (frameHeight rows of 4-byte BGRA pixels, stride bytes apart) and
    /// returns false when it adds no rows: it is the same as the last frame, or matches it at no
    /// shift, in which case joining it would only make a wrong picture.
    /// </summary>
    public bool Add(byte[] bgra, int stride)
    {
        var frame = new byte[frameHeight][];
        var hashes = new int[frameHeight];
        for (int y = 0; y < frameHeight; y++)
        {
            frame[y] = bgra.AsSpan(y * stride, Width * 4).ToArray();
            // Rows are compared by a hash of their bytes, so each frame's pixels are read once.
            var hash = new HashCode();
            hash.AddBytes(frame[y]);
            hashes[y] = hash.ToHashCode();
        }
        if (rows.Count == 0)
        {
            rows.AddRange(frame);
            lastHashes = hashes;
            return true;
        }

        // Rows that stayed in place at the top and bottom (a sticky header or footer) are left out
        // of the comparison, and new rows go in above the footer.
        int top = 0;
        while (top < frameHeight && hashes[top] == lastHashes[top]) top++;
        if (top == frameHeight) return false;
        int bottom = frameHeight;
        while (hashes[bottom - 1] == lastHashes[bottom - 1]) bottom--;
        int shift = FindShift(hashes, top, bottom);
        if (shift == 0) return false;
        rows.InsertRange(rows.Count - (frameHeight - bottom), frame[(bottom - shift)..bottom]);
        lastHashes = hashes;
        return true;
    }

    /// <summary>
    /// How many rows the band between top and bottom moved up against the last frame: the shift
    /// whose overlap (at least a quarter of the band) has the smallest share of differing rows,
    /// the first exact one winning; 0 when none is close enough.
    /// </summary>
    private int FindShift(int[] hashes, int top, int bottom)
    {
        int band = bottom - top, best = 0;
        double bestMismatch = MaxMismatch;
        for (int shift = 1; shift <= band - Math.Max(1, band / 4); shift++)
        {
            int mismatches = 0;
            for (int y = top; y < bottom - shift; y++)
            {
                if (hashes[y] != lastHashes[y + shift]) mismatches++;
            }
            double mismatch = (double)mismatches / (band - shift);
            if (mismatch >= bestMismatch) continue;
            (best, bestMismatch) = (shift, mismatch);
            if (mismatches == 0) break;
        }
        return best;
    }
}
