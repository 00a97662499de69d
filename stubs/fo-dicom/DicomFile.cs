// Stand-in for fo-dicom (FellowOakDicom): Part 10 files and the set-up of its services.
using FellowOakDicom.Imaging;
using FellowOakDicom.IO.Reader;
using FellowOakDicom.IO.Writer;
using Microsoft.Extensions.DependencyInjection;
using System.IO;
using System.Text;

namespace FellowOakDicom;

public class DicomFile
{
    private DicomFile(DicomDataset fileMetaInfo, DicomDataset dataset)
    {
        FileMetaInfo = fileMetaInfo;
        Dataset = dataset;
    }

    /// <summary>The group 0002 elements.</summary>
    public DicomDataset FileMetaInfo { get; }
    public DicomDataset Dataset { get; }

    /// <summary>A 128-byte preamble followed by "DICM".</summary>
    public static bool HasValidHeader(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var head = new byte[132];
            return stream.ReadAtLeast(head, head.Length, false) == head.Length && DicomFileReader.HasPrefix(head);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <param name="fallbackEncoding">for text whose character set is absent or unknown</param>
    public static async Task<DicomFile> OpenAsync(string path, Encoding? fallbackEncoding = null)
    {
        var data = await File.ReadAllBytesAsync(path);
        var (meta, dataset) = DicomFileReader.Read(data, fallbackEncoding ?? DicomEncoding.DefaultFallback);
        return new DicomFile(meta, dataset);
    }

    /// <summary>Writes in the file's transfer syntax, with the text in the character set in force now.</summary>
    public async Task SaveAsync(string path) =>
        await File.WriteAllBytesAsync(path, DicomFileWriter.Write(FileMetaInfo, Dataset));
}

public class DicomSetupBuilder
{
    private readonly ServiceCollection _services = new();

    public DicomSetupBuilder RegisterServices(Action<IServiceCollection> register)
    {
        register(_services);
        return this;
    }

    /// <summary>From now on DicomImage renders through the image manager registered here.</summary>
    public void Build() => DicomSetup.Services = _services.BuildServiceProvider();
}

internal static class DicomSetup
{
    internal static IServiceProvider? Services { get; set; }
}

public static class DicomServiceCollectionExtensions
{
    /// <summary>The stand-in has no services of its own besides the image manager.</summary>
    public static IServiceCollection AddFellowOakDicom(this IServiceCollection services) => services;

    public static IServiceCollection AddImageManager<TImageManager>(this IServiceCollection services)
        where TImageManager : class, IImageManager =>
        services.AddSingleton<IImageManager, TImageManager>();
}
