using System.Windows;

namespace BetterScreenShot;

/// <summary>
/// Position of a single OCR'd word.
/// </summary>
internal sealed record RecognizedWord(
    string Text,
    Rect Bounds,
    int TextStart,
    float Confidence = 0f,
    bool FromDictionary = false);

/// <summary>
/// Groups the extracted text with its per-word results; Confidence is an int here, while each
/// RecognizedWord carries a float confidence that defaults to 0.
/// </summary>
internal sealed record TextExtractionResult(
    string Text,
    System.Collections.Generic.IReadOnlyList<RecognizedWord> Words,
    int Confidence = 0);

/// <summary>
/// One OCR call: which stage produced the timing, which language was
/// selected, the image size, and how many milliseconds it took.
/// </summary>
internal readonly record struct OcrTiming(
    string Stage,
    string Language,
    int Width,
    int Height,
    double Milliseconds);
