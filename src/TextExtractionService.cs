/*
 * Runs Tesseract OCR on a frozen WPF bitmap through P/Invoke and returns the text along with each
 * word's box, confidence and offset into that text. RecognizeAsync checks the arguments. It then
 * waits on a one-slot semaphore and runs Extract on the thread pool. Extract converts the image to
 * RGB24 once and recognizes it per language, sometimes at double scale and in parallel. Each pass
 * gets its own native engine from RecognizePixels. MergeResults then picks the strongest reading
 * for each word. The native DLLs and language data are copied out of embedded resources into a
 * temp folder on the first recognition.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;

namespace BetterScreenShot;

static class TextExtractionService {
    /// <summary>
    /// Passing this value makes Extract run one separate pass for every key in Languages.
    /// </summary>
    internal const string AutomaticLanguage = "auto";
    /// <summary>
    /// Passed as the level argument to every iterator call, so text, box, confidence and stepping
    /// all work per word.
    /// </summary>
    const int WordLevel = 3;
    /// <summary>
    /// A Lazy built from a factory runs PrepareAssets once, even across threads. It also caches any
    /// exception the factory throws, so a failed setup is rethrown on every later call in this
    /// process.
    /// </summary>
    static readonly Lazy<string> assetDirectory = new(PrepareAssets);
    /// <summary>
    /// Has one slot, so recognition passes from all callers run one after another, in the order
    /// they acquire it.
    /// </summary>
    static readonly SemaphoreSlim recognitionGate = new(1, 1);

    /// <summary>
    /// The keys are the codes passed to the engine's Init and used to name the embedded
    /// .traineddata resources. The values are display names.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> Languages { get; } = new Dictionary<string, string> {
        ["eng"] = "English",
        ["lav"] = "Latvian",
        ["lit"] = "Lithuanian",
        ["est"] = "Estonian",
        ["swe"] = "Swedish",
        ["fin"] = "Finnish",
        ["rus"] = "Russian",
    };

    /// <summary>
    /// Shortcut that discards the word list and confidence and keeps only the merged text.
    /// </summary>
    internal static async Task<string> ExtractAsync(System.Windows.Media.Imaging.BitmapSource image, string language, CancellationToken cancellationToken = default)
        => (await RecognizeAsync(image, language, cancellationToken).ConfigureAwait(false)).Text;

    /// <summary>
    /// This method is not async, so argument errors throw straight to the caller instead of being
    /// stored in the returned task.
    /// </summary>
    internal static Task<TextExtractionResult> RecognizeAsync(System.Windows.Media.Imaging.BitmapSource image, string language, CancellationToken cancellationToken = default, Action<OcrTiming>? reportTiming = null) {
        // The bitmap is read on a thread-pool thread. A WPF bitmap that is not frozen can only be
        // used on the thread that owns it.
        if (!image.IsFrozen) throw new ArgumentException("OCR requires a frozen image.", nameof(image));
        // Codes joined with '+', such as "eng+rus", are accepted when every part is a key, and the
        // whole string goes to Init as one pass. "eng+" fails because its empty part is not a key.
        if (language != AutomaticLanguage && (string.IsNullOrEmpty(language) || language.Split('+').Any(code => !Languages.ContainsKey(code))))
            throw new ArgumentException("Unsupported OCR language.", nameof(language));
        return RunRecognitionAsync(image, language, cancellationToken, reportTiming);
    }

    static async Task<TextExtractionResult> RunRecognitionAsync(System.Windows.Media.Imaging.BitmapSource image, string language, CancellationToken cancellationToken, Action<OcrTiming>? reportTiming) {
        // Taken before the wait, so the "queue" report measures the time spent waiting for the
        // gate.
        long queueStarted = Stopwatch.GetTimestamp();
        await recognitionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            Report("queue", language, image.PixelWidth, image.PixelHeight, queueStarted, reportTiming);
            return await Task.Run(() => Extract(image, language, cancellationToken, reportTiming), cancellationToken).ConfigureAwait(false);
        } finally {
            // Runs in finally, so a pass that throws or is cancelled still frees the slot for the
            // next caller.
            recognitionGate.Release();
        }
    }

    static TextExtractionResult Extract(System.Windows.Media.Imaging.BitmapSource image, string language, CancellationToken cancellationToken, Action<OcrTiming>? reportTiming) {
        cancellationToken.ThrowIfCancellationRequested();
        long started = Stopwatch.GetTimestamp();
        string directory = assetDirectory.Value;
        Report("assets", language, image.PixelWidth, image.PixelHeight, started, reportTiming);
        // An explicit language, including a '+' combination, gets a single entry.
        string[] codes = language == AutomaticLanguage ? Languages.Keys.ToArray() : [language];
        var results = new List<TextExtractionResult>();
        // The local functions capture pixels, stride and source as variables. Upscaling reassigns
        // them, and later RecognizePrepared calls read the new buffer.
        var (pixels, stride) = Prepare(image);
        var source = image;
        var currentScale = 1;

        // Recognize the first language first. Its word heights tell whether the
        // page contains small text; only then is the image upscaled.
        var primaryCode = codes[0];
        var primaryResult = RecognizePrepared(primaryCode, 1);
        results.Add(primaryResult);
        // Sorted heights give a median. For heights [12,14,18,25,30], heights[2]=18 is below 20,
        // so the image is upscaled.
        var heights = primaryResult.Words.Select(word => word.Bounds.Height).Order().ToArray();
        var remainingCodes = codes.Skip(1).ToArray();
        // Upscaling also happens when no words were found at all. It is capped at 4,000,000 source
        // pixels: 1920×1080 (2,073,600) qualifies, 2560×1600 (4,096,000) does not.
        if ((heights.Length == 0 || heights[heights.Length / 2] < 20.0) &&
            (long)image.PixelWidth * image.PixelHeight <= 4_000_000) {
            source = new System.Windows.Media.Imaging.TransformedBitmap(image, new System.Windows.Media.ScaleTransform(2, 2));
            source.Freeze();
            (pixels, stride) = Prepare(source);
            currentScale = 2;
            // At double scale every code runs again, including the primary one. The scale-1
            // primary result stays in results as one more candidate.
            remainingCodes = codes;
        }
        var recognized = new TextExtractionResult[remainingCodes.Length];
        // For example, 8 cores give min(4, 4) = 4 workers and 6 cores give 3. Machines with fewer
        // than 4 cores, and small scale-1 jobs under 12 primary words, run one code at a time.
        var workers = Environment.ProcessorCount >= 4 && (currentScale == 2 || primaryResult.Words.Count >= 12)
            ? Math.Min(4, Environment.ProcessorCount / 2)
            : 1;
        var parallelOptions = new ParallelOptions { CancellationToken = cancellationToken, MaxDegreeOfParallelism = workers };
        // Each index writes only its own slot, so no lock is needed. Every call creates its own
        // engine and pins the shared buffer separately.
        Parallel.For(0, remainingCodes.Length, parallelOptions, index => recognized[index] = RecognizePrepared(remainingCodes[index], currentScale));
        results.AddRange(recognized);

        // When even the best result has fewer than 32 letters or digits but something was read,
        // one more pass runs with page segmentation mode 11. In auto mode it uses English;
        // otherwise it uses the requested language string.
        if (results.Max(result => result.Words.Sum(word => word.Text.Count(char.IsLetterOrDigit))) < 32 &&
            results.Any(result => result.Words.Count > 0) &&
            (long)image.PixelWidth * image.PixelHeight <= 4_000_000)
            results.Add(RecognizePrepared(language == AutomaticLanguage ? "eng" : language, currentScale, 11));

        cancellationToken.ThrowIfCancellationRequested();
        started = Stopwatch.GetTimestamp();
        var merged = MergeResults(results);
        Report("merge", language, image.PixelWidth, image.PixelHeight, started, reportTiming);
        return merged;

        // Boxes from an upscaled pass are divided back into original-image coordinates. At scale
        // 2, (200,100,80,40) becomes (100,50,40,20).
        TextExtractionResult RecognizePrepared(string code, int recognitionScale, int pageSegMode = 3) {
            cancellationToken.ThrowIfCancellationRequested();
            var result = RecognizePixels(pixels, source.PixelWidth, source.PixelHeight, stride, directory,
                code, cancellationToken, reportTiming, pageSegMode);
            if (recognitionScale == 1) return result;
            return result with {
                Words = result.Words.Select(word => word with {
                    Bounds = new Rect(word.Bounds.X / recognitionScale, word.Bounds.Y / recognitionScale,
                        word.Bounds.Width / recognitionScale, word.Bounds.Height / recognitionScale),
                }).ToArray(),
            };
        }

        (byte[] Pixels, int Stride) Prepare(System.Windows.Media.Imaging.BitmapSource image) {
            var started = Stopwatch.GetTimestamp();
            // Normalize to tightly-packed 24-bit RGB.
            var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Rgb24, null, 0);
            // Rgb24 rows are exactly 3 bytes per pixel with no padding, which matches the
            // bytesPerPixel of 3 given to SetImage. checked makes a huge image throw
            // OverflowException instead of wrapping around.
            var stride = checked(image.PixelWidth * 3);
            var pixels = new byte[checked(stride * image.PixelHeight)];
            converted.CopyPixels(pixels, stride, 0);
            Report("pixels", language, image.PixelWidth, image.PixelHeight, started, reportTiming);
            return (pixels, stride);
        }
    }

    /// <summary>
    /// Creates, initializes, runs and reads one engine. The nested finally blocks release the text,
    /// the pin and the engine in reverse order of acquisition.
    /// </summary>
    static TextExtractionResult RecognizePixels(byte[] pixels, int width, int height, int stride,
        string directory, string language, CancellationToken cancellationToken, Action<OcrTiming>? reportTiming, int pageSegMode) {
        var engine = Native.Create();
        if (engine == IntPtr.Zero) throw new InvalidOperationException("Could not create the text recognition engine.");
        try {
            var started = Stopwatch.GetTimestamp();
            // Init returns nonzero when the data for any requested code cannot be loaded from the
            // directory.
            if (Native.Init(engine, directory, language) != 0)
                throw new InvalidOperationException("Could not load the text recognition language data.");
            Report("init", language, width, height, started, reportTiming);
            Native.SetPageSegMode(engine, pageSegMode);
            // Pinned so the GC cannot move the array while the native side holds its address. It
            // stays pinned until text and words have been read.
            var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try {
                Native.SetImage(engine, handle.AddrOfPinnedObject(), width, height, 3, stride);
                Native.SetSourceResolution(engine, 96);
                cancellationToken.ThrowIfCancellationRequested();
                started = Stopwatch.GetTimestamp();
                // The "recognize" timing wraps this call because GetText is where the engine does
                // its recognition work.
                var rawText = Native.GetText(engine);
                Report("recognize", language, width, height, started, reportTiming);
                if (rawText == IntPtr.Zero) throw new InvalidOperationException("Text recognition did not complete.");
                try {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Line endings become "\n" before Trim and then Environment.NewLine. ReadWords
                    // receives this final string, so word offsets index into the returned text.
                    var text = (Marshal.PtrToStringUTF8(rawText) ?? "").Replace("\r\n", "\n").Trim()
                        .Replace("\n", Environment.NewLine);
                    started = Stopwatch.GetTimestamp();
                    var words = ReadWords(engine, text, cancellationToken);
                    Report("words", language, width, height, started, reportTiming);
                    return new TextExtractionResult(text, words, Native.GetMeanConfidence(engine));
                } finally {
                    Native.DeleteText(rawText);
                }
            } finally {
                handle.Free();
            }
        } finally {
            Native.Delete(engine);
        }
    }

    /// <summary>
    /// Does nothing without a callback. Otherwise it reports the milliseconds elapsed since
    /// started.
    /// </summary>
    static void Report(string stage, string language, int width, int height, long started, Action<OcrTiming>? reportTiming)
        => reportTiming?.Invoke(new(stage, language, width, height, Stopwatch.GetElapsedTime(started).TotalMilliseconds));

    /// <summary>
    /// The primary result is scored by letters and digits weighted by confidence above 30. "Hello"
    /// at 90 scores 5×60 = 300, while any word at 30 or below adds 0. On a tie, MaxBy keeps the
    /// first result.
    /// </summary>
    internal static TextExtractionResult MergeResults(IReadOnlyList<TextExtractionResult> candidates) {
        var primary = candidates.MaxBy(result => result.Words.Sum(word =>
            word.Text.Count(char.IsLetterOrDigit) * Math.Max(0, word.Confidence - 30)))!;
        if (primary.Words.Count == 0) return primary;

        // Words from every candidate, the primary included, are bucketed by vertical center into
        // 64-pixel rows. Top 100 and Height 30 give center 115, which is row 1.
        var candidateRows = candidates.SelectMany(result => result.Words)
            .ToLookup(word => (int)((word.Bounds.Top + word.Bounds.Height / 2) / 64));
        var text = new System.Text.StringBuilder();
        var words = new List<RecognizedWord>();
        int cursor = 0;
        foreach (var baseWord in primary.Words) {
            var best = baseWord;
            var bestScore = WordScore(baseWord);
            // The search spans one word height above and below the word. For Top 100, Height 30
            // and Bottom 130, that is rows floor(70/64)=1 through floor(160/64)=2.
            var firstRow = (int)Math.Floor((baseWord.Bounds.Top - baseWord.Bounds.Height) / 64);
            var lastRow = (int)Math.Floor((baseWord.Bounds.Bottom + baseWord.Bounds.Height) / 64);
            for (var row = firstRow; row <= lastRow; row++) {
                foreach (var candidate in candidateRows[row]) {
                    // Only candidates with intersection-over-union of at least 0.6 compete. Two
                    // 100×20 boxes offset 20 px sideways overlap 1600 of a union of 2400, about
                    // 0.67, so they pass.
                    var overlap = Rect.Intersect(baseWord.Bounds, candidate.Bounds);
                    if (overlap.IsEmpty) continue;
                    var union = baseWord.Bounds.Width * baseWord.Bounds.Height +
                        candidate.Bounds.Width * candidate.Bounds.Height - overlap.Width * overlap.Height;
                    if (overlap.Width * overlap.Height / union < .6) continue;
                    var candidateScore = WordScore(candidate);
                    // Switch between Cyrillic and Latin readings only when the
                    // other reading is materially stronger. Otherwise a
                    // transliteration can replace the correct reading.
                    var languageBonus = HasCyrillic(best.Text) != HasCyrillic(candidate.Text) ? 3 : 0;
                    // The challenger must win by strictly more than the bonus. If the best reading
                    // scores 80, a reading in the other script at 83 stays out and one at 83.5
                    // replaces it.
                    if (candidateScore <= bestScore + languageBonus) continue;
                    best = candidate;
                    bestScore = candidateScore;
                }
            }

            // The primary's text between words, such as spaces and line breaks, is copied
            // unchanged. TextStart is recomputed because the chosen word may differ in length,
            // while cursor keeps counting in the primary's own offsets. This relies on the
            // ascending, non-overlapping offsets that ReadWords produces.
            text.Append(primary.Text, cursor, baseWord.TextStart - cursor);
            words.Add(best with { TextStart = text.Length });
            text.Append(best.Text);
            cursor = baseWord.TextStart + baseWord.Text.Length;
        }
        text.Append(primary.Text, cursor, primary.Text.Length - cursor);
        // The merged text keeps the primary pass's mean confidence even where words came from
        // other passes.
        return new(text.ToString(), words.AsReadOnly(), primary.Confidence);
    }

    /// <summary>
    /// Adds 3 for a dictionary word and 0.5 for any accent. FormD splits "ā" into "a" plus a
    /// combining mark, which is a NonSpacingMark.
    /// </summary>
    static float WordScore(RecognizedWord word) {
        var hasAccent = word.Text.Normalize(System.Text.NormalizationForm.FormD)
            .Any(character => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) ==
                System.Globalization.UnicodeCategory.NonSpacingMark);
        return word.Confidence + (word.FromDictionary ? 3 : 0) + (hasAccent ? .5f : 0);
    }

    /// <summary>
    /// Covers the Cyrillic and Cyrillic Supplement Unicode blocks.
    /// </summary>
    static bool HasCyrillic(string text) => text.Any(character => character is >= '\u0400' and <= '\u052F');

    /// <summary>
    /// Each word is searched for in the text starting after the previous match, so repeated words
    /// map to successive occurrences. Words that are empty, have no usable box or are not found are
    /// skipped. A continue inside this do-while still runs NextWord in the loop condition.
    /// </summary>
    static IReadOnlyList<RecognizedWord> ReadWords(IntPtr engine, string text, CancellationToken cancellationToken) {
        var result = new List<RecognizedWord>();
        var iterator = Native.GetIterator(engine);
        if (iterator == IntPtr.Zero) return result;
        try {
            // The page-iterator view of the same iterator, needed for the bounding-box call.
            var pageIterator = Native.GetPageIterator(iterator);
            var cursor = 0;
            do {
                cancellationToken.ThrowIfCancellationRequested();
                var rawWord = Native.GetWordText(iterator, WordLevel);
                if (rawWord == IntPtr.Zero) continue;
                string word;
                try { word = (Marshal.PtrToStringUTF8(rawWord) ?? "").Trim(); }
                finally { Native.DeleteText(rawWord); }
                if (word.Length == 0 || Native.GetBoundingBox(pageIterator, WordLevel,
                        out int left, out int top, out int right, out int bottom) == 0 || right <= left || bottom <= top) continue;
                var index = text.IndexOf(word, cursor, StringComparison.Ordinal);
                if (index < 0) continue;
                result.Add(new(word, new(left, top, right - left, bottom - top), index,
                    Native.GetWordConfidence(iterator, WordLevel),
                    Native.WordFromDictionary(iterator) != 0));
                cursor = index + word.Length;
            } while (Native.NextWord(iterator, WordLevel) != 0);
        } finally {
            Native.DeleteIterator(iterator);
        }
        return result.AsReadOnly();
    }

    /// <summary>
    /// The folder is keyed by the module version id, so each build extracts into its own directory
    /// and never reuses another build's files.
    /// </summary>
    static string PrepareAssets() {
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            throw new PlatformNotSupportedException("Text extraction is currently available in the Windows x64 build. On an ARM64 PC, use the x64 build with Windows emulation.");
        var assembly = typeof(TextExtractionService).Assembly;
        var directory = Path.Combine(Path.GetTempPath(), "BetterScreenShot", "ocr",
            assembly.ManifestModule.ModuleVersionId.ToString("N"));
        Directory.CreateDirectory(directory);
        var assetNames = Languages.Keys.Select(code => code + ".traineddata")
            .Concat(["leptonica-1.85.0.dll", "tesseract55.dll", "LICENSE", "NOTICES"]);
        foreach (var name in assetNames) {
            using var resource = assembly.GetManifestResourceStream("BetterScreenShot.ocr." + name)
                ?? throw new InvalidOperationException("Missing text recognition resource: " + name);
            var path = Path.Combine(directory, name);
            ExtractAsset(resource, path);
        }
        try {
            // Leptonica is loaded first from the same folder so that it is already in the process
            // when tesseract55.dll, which depends on it, is loaded.
            NativeLibrary.Load(Path.Combine(directory, "leptonica-1.85.0.dll"));
            var library = NativeLibrary.Load(Path.Combine(directory, "tesseract55.dll"));
            // Only the Native.Library name maps to the loaded handle. Returning IntPtr.Zero for
            // any other name lets default probing handle it.
            NativeLibrary.SetDllImportResolver(assembly,
                (name, _, _) => name == Native.Library ? library : IntPtr.Zero);
        } catch (DllNotFoundException exception) {
            throw new InvalidOperationException("Text extraction needs the Microsoft Visual C++ 2015–2022 Redistributable (x64). Install it and restart BetterScreenShot.", exception);
        }
        return directory;
    }

    /// <summary>
    /// A matching file on disk, meaning same length and same SHA-256, is left alone. Otherwise the
    /// data is written to a uniquely named temp file and moved over the target, so the target path
    /// never holds a half-written file. finally removes the temp file when the copy or move fails.
    /// </summary>
    internal static void ExtractAsset(Stream resource, string path) {
        if (File.Exists(path)) {
            using var existingFile = File.OpenRead(path);
            if (existingFile.Length == resource.Length &&
                SHA256.HashData(existingFile).SequenceEqual(SHA256.HashData(resource)))
                return;
            // Hashing read the resource to its end, so it is rewound before copying. This requires
            // a seekable resource stream.
            resource.Position = 0;
        }
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var stream = File.Create(temporary)) resource.CopyTo(stream);
            File.Move(temporary, path, overwrite: true);
        } finally {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Cdecl bindings to the Tesseract C API. "BetterScreenShot.Tesseract" is not a file name; the
    /// resolver set in PrepareAssets maps it to tesseract55.dll, so these calls only resolve after
    /// the asset setup has run.
    /// </summary>
    static class Native {
        internal const string Library = "BetterScreenShot.Tesseract";

        [DllImport(Library, EntryPoint = "TessBaseAPICreate", CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr Create();
        [DllImport(Library, EntryPoint = "TessBaseAPIInit3", CallingConvention = CallingConvention.Cdecl)] internal static extern int Init(IntPtr engine,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string dataPath, [MarshalAs(UnmanagedType.LPUTF8Str)] string language);
        [DllImport(Library, EntryPoint = "TessBaseAPISetPageSegMode", CallingConvention = CallingConvention.Cdecl)] internal static extern void SetPageSegMode(IntPtr engine, int mode);
        [DllImport(Library, EntryPoint = "TessBaseAPISetImage", CallingConvention = CallingConvention.Cdecl)] internal static extern void SetImage(IntPtr engine,
            IntPtr pixels, int width, int height, int bytesPerPixel, int bytesPerLine);
        [DllImport(Library, EntryPoint = "TessBaseAPISetSourceResolution", CallingConvention = CallingConvention.Cdecl)] internal static extern void SetSourceResolution(IntPtr engine, int resolution);
        [DllImport(Library, EntryPoint = "TessBaseAPIGetUTF8Text", CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr GetText(IntPtr engine);
        [DllImport(Library, EntryPoint = "TessBaseAPIMeanTextConf", CallingConvention = CallingConvention.Cdecl)] internal static extern int GetMeanConfidence(IntPtr engine);
        [DllImport(Library, EntryPoint = "TessBaseAPIGetIterator", CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr GetIterator(IntPtr engine);
        [DllImport(Library, EntryPoint = "TessResultIteratorGetPageIterator", CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr GetPageIterator(IntPtr iterator);
        [DllImport(Library, EntryPoint = "TessResultIteratorGetUTF8Text", CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr GetWordText(IntPtr iterator, int level);
        [DllImport(Library, EntryPoint = "TessResultIteratorConfidence", CallingConvention = CallingConvention.Cdecl)] internal static extern float GetWordConfidence(IntPtr iterator, int level);
        [DllImport(Library, EntryPoint = "TessResultIteratorWordIsFromDictionary", CallingConvention = CallingConvention.Cdecl)] internal static extern int WordFromDictionary(IntPtr iterator);
        [DllImport(Library, EntryPoint = "TessResultIteratorNext", CallingConvention = CallingConvention.Cdecl)] internal static extern int NextWord(IntPtr iterator, int level);
        [DllImport(Library, EntryPoint = "TessPageIteratorBoundingBox", CallingConvention = CallingConvention.Cdecl)] internal static extern int GetBoundingBox(IntPtr iterator,
            int level, out int left, out int top, out int right, out int bottom);
        [DllImport(Library, EntryPoint = "TessResultIteratorDelete", CallingConvention = CallingConvention.Cdecl)] internal static extern void DeleteIterator(IntPtr iterator);
        /// <summary>
        /// Frees strings returned by GetText and GetWordText. Those strings are copied into managed
        /// strings before being freed.
        /// </summary>
        [DllImport(Library, EntryPoint = "TessDeleteText", CallingConvention = CallingConvention.Cdecl)] internal static extern void DeleteText(IntPtr text);
        [DllImport(Library, EntryPoint = "TessBaseAPIDelete", CallingConvention = CallingConvention.Cdecl)] internal static extern void Delete(IntPtr engine);
    }
}
