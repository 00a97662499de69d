// Stand-in for fo-dicom (FellowOakDicom.Imaging): pixel data, a plain renderer and the WPF image manager.
// WPF types appear only inside method bodies, so everything else loads where WPF cannot.
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FellowOakDicom.Imaging;

public class DicomPixelData
{
    private readonly DicomDataset _dataset;

    private DicomPixelData(DicomDataset dataset)
    {
        _dataset = dataset;
        Rows = dataset.GetSingleValueOrDefault(DicomTag.Rows, 0);
        Columns = dataset.GetSingleValueOrDefault(DicomTag.Columns, 0);
        SamplesPerPixel = dataset.GetSingleValueOrDefault(DicomTag.SamplesPerPixel, 1);
        BitsAllocated = dataset.GetSingleValueOrDefault(DicomTag.BitsAllocated, 0);
        BitsStored = dataset.GetSingleValueOrDefault(DicomTag.BitsStored, BitsAllocated);
        IsSigned = dataset.GetSingleValueOrDefault(DicomTag.PixelRepresentation, 0) == 1;
        PlanarConfiguration = dataset.GetSingleValueOrDefault(DicomTag.PlanarConfiguration, 0);
        PhotometricInterpretation = dataset.GetSingleValueOrDefault(DicomTag.PhotometricInterpretation, "");
        NumberOfFrames = dataset.GetSingleValueOrDefault(DicomTag.NumberOfFrames, 1);
    }

    /// <summary>Throws when the dataset has no pixel data; <paramref name="recreate"/> starts from empty pixel data.</summary>
    public static DicomPixelData Create(DicomDataset dataset, bool recreate = false)
    {
        if (recreate)
            dataset.AddOrUpdate(DicomTag.PixelData, Array.Empty<byte>());
        if (!dataset.Contains(DicomTag.PixelData))
            throw new InvalidOperationException("数据集中没有像素数据");
        return new DicomPixelData(dataset);
    }

    public int NumberOfFrames { get; }
    public int BitsAllocated { get; }
    public int BitsStored { get; }
    internal int Rows { get; }
    internal int Columns { get; }
    internal int SamplesPerPixel { get; }
    internal bool IsSigned { get; }
    internal int PlanarConfiguration { get; }
    internal string PhotometricInterpretation { get; }

    /// <summary>A frame's bytes (0-based), zero-filled where the data is short; null for compressed data.</summary>
    internal byte[]? GetFrame(int frame)
    {
        if (frame < 0 || frame >= NumberOfFrames)
            throw new ArgumentOutOfRangeException(nameof(frame), $"帧号 {frame} 超出范围 0-{NumberOfFrames - 1}");
        // Encapsulated pixel data gives null here, so it renders black, whereas fo-dicom's
        // GetFrame returns the frame's compressed bytes.
        if (!_dataset.Contains(DicomTag.PixelData) || _dataset.First(i => i.Tag == DicomTag.PixelData) is not DicomElement { Bytes: { } data })
            return null;
        // The size counts whole bytes per sample, so 512×512 mono at 16 bits gives 524288 bytes
        // per frame, but BitsAllocated 1 gives 0 here, where fo-dicom handles 1-bit pixel data.
        int size = Rows * Columns * SamplesPerPixel * (BitsAllocated / 8);
        var bytes = new byte[size];
        long start = (long)frame * size;
        if (start < data.Length)
            Array.Copy(data, start, bytes, 0, Math.Min(size, data.Length - start));
        return bytes;
    }
}

public interface IImage
{
    T As<T>();
}

public interface IImageManager
{
    /// <param name="bgra32">width * height pixels, 4 bytes each: blue, green, red, alpha</param>
    IImage CreateImage(int width, int height, byte[] bgra32);
}

public class DicomImage
{
    private readonly DicomDataset _dataset;

    /// <summary>Reads nothing yet: the pixel data is looked at only when a frame is rendered.</summary>
    public DicomImage(DicomDataset dataset) => _dataset = dataset;

    /// <summary>
    /// Uncompressed MONOCHROME1/2 at 8 or 16 bits goes through rescale and the window (else the
    /// frame's min/max) to 8-bit grey; 8-bit RGB stays colour; anything else renders black.
    /// </summary>
    public IImage RenderImage(int frame = 0)
    {
        var manager = DicomSetup.Services?.GetService<IImageManager>()
            ?? throw new InvalidOperationException("未注册图像管理器：请先通过 DicomSetupBuilder 调用 AddImageManager");
        var pixels = DicomPixelData.Create(_dataset);
        int width = Math.Max(pixels.Columns, 1), height = Math.Max(pixels.Rows, 1);
        var bgra = new byte[width * height * 4];
        for (int i = 3; i < bgra.Length; i += 4)
            bgra[i] = 255;

        var data = pixels.GetFrame(frame);
        int count = pixels.Rows * pixels.Columns;
        var photometric = pixels.PhotometricInterpretation;
        if (data is null || count == 0)
            return manager.CreateImage(width, height, bgra);

        if (photometric is "MONOCHROME1" or "MONOCHROME2" && pixels.SamplesPerPixel == 1 && pixels.BitsAllocated is 8 or 16)
        {
            var grey = RenderGrey(pixels, data, count, photometric == "MONOCHROME1");
            for (int i = 0; i < count; i++)
                bgra[i * 4] = bgra[i * 4 + 1] = bgra[i * 4 + 2] = grey[i];
        }
        else if (photometric == "RGB" && pixels.SamplesPerPixel == 3 && pixels.BitsAllocated == 8)
        {
            bool planar = pixels.PlanarConfiguration == 1;
            for (int i = 0; i < count; i++)
            {
                for (int c = 0; c < 3; c++)
                    bgra[i * 4 + 2 - c] = planar ? data[c * count + i] : data[i * 3 + c];
            }
        }
        return manager.CreateImage(width, height, bgra);
    }

    private byte[] RenderGrey(DicomPixelData pixels, byte[] data, int count, bool invert)
    {
        int stored = Math.Clamp(pixels.BitsStored, 1, pixels.BitsAllocated);
        double slope = _dataset.GetSingleValueOrDefault(DicomTag.RescaleSlope, 1.0);
        double intercept = _dataset.GetSingleValueOrDefault(DicomTag.RescaleIntercept, 0.0);
        var values = new double[count];
        for (int i = 0; i < count; i++)
        {
            int raw = pixels.BitsAllocated == 8 ? data[i] : data[i * 2] | data[i * 2 + 1] << 8;
            raw &= (1 << stored) - 1;
            if (pixels.IsSigned && (raw & 1 << (stored - 1)) != 0)
                raw -= 1 << stored;
            values[i] = raw * slope + intercept;
        }

        double low, high;
        if (TryFirst(DicomTag.WindowCenter, out var center) && TryFirst(DicomTag.WindowWidth, out var width) && width > 0)
        {
            // The window is a plain center ± width/2, so center 40 and width 400 give −160 to 240;
            // fo-dicom's linear VOI function instead works with center − 0.5 and width − 1.
            low = center - width / 2;
            high = center + width / 2;
        }
        else
        {
            low = values.Min();
            high = values.Max();
        }

        var grey = new byte[count];
        for (int i = 0; i < count; i++)
        {
            double g = high > low ? (values[i] - low) / (high - low) * 255 : 0;
            grey[i] = (byte)Math.Clamp(Math.Round(invert ? 255 - g : g), 0, 255);
        }
        return grey;
    }

    /// <summary>The first of several window values.</summary>
    private bool TryFirst(DicomTag tag, out double value)
    {
        value = 0;
        return _dataset.TryGetString(tag, out var text) && double.TryParse(text.Split('\\')[0].Trim(),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
    }
}

public class WPFImageManager : IImageManager
{
    public IImage CreateImage(int width, int height, byte[] bgra32) => new WPFImage(width, height, bgra32);
}

/// <summary>As&lt;T&gt;() gives a frozen WriteableBitmap (also usable as BitmapSource or ImageSource).</summary>
internal class WPFImage : IImage
{
    private readonly int _width;
    private readonly int _height;
    private readonly byte[] _pixels;

    internal WPFImage(int width, int height, byte[] bgra32)
    {
        _width = width;
        _height = height;
        _pixels = bgra32;
    }

    public T As<T>()
    {
        var bitmap = new WriteableBitmap(_width, _height, 96, 96, PixelFormats.Bgra32, null);
        bitmap.WritePixels(new Int32Rect(0, 0, _width, _height), _pixels, _width * 4, 0);
        bitmap.Freeze();
        return (T)(object)bitmap;
    }
}
