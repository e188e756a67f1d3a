using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace BetterScreenShot;

internal static class ImageClipboardService
{
	internal static async Task<DataObject> CreateDataObjectAsync(BitmapSource image)
	{
		// Encoding runs off the calling thread, on a frozen copy when the image is not frozen,
		// since only a frozen bitmap can be read there; the DataObject itself is built back on
		// the caller's context.
		var readable = image is { IsFrozen: false } ? (BitmapSource)image.GetAsFrozen() : image;
		var png = await Task.Run(() => EncodePng(readable));
		return CreateDataObject(image, png);
	}

	internal static DataObject CreateDataObject(BitmapSource image) => CreateDataObject(image, EncodePng(image));

	private static MemoryStream EncodePng(BitmapSource image)
	{
		ArgumentNullException.ThrowIfNull(image);
		var encoder = new PngBitmapEncoder();
		encoder.Frames.Add(BitmapFrame.Create(image));
		var stream = new MemoryStream();
		encoder.Save(stream);
		// Rewinds the stream so clipboard readers get the PNG from its first byte.
		stream.Position = 0;
		return stream;
	}

	private static DataObject CreateDataObject(BitmapSource image, MemoryStream png)
	{
		var data = new DataObject();
		data.SetImage(image);
		// Adds a "PNG" format besides the bitmap so targets that read PNG keep transparency; false
		// stops conversion to other formats.
		data.SetData("PNG", png, false);
		return data;
	}
}
