// Stand-in for fo-dicom (FellowOakDicom): writes a DICOM Part 10 file.
using FellowOakDicom.Imaging.Codec;
using FellowOakDicom.IO.Reader;
using System.IO;
using System.Text;

namespace FellowOakDicom.IO.Writer;

/// <summary>
/// Writes in the meta's transfer syntax; sequences and items get undefined lengths, values are
/// padded to even length (NUL for UI, space for other text, 0 for binary).
/// </summary>
internal static class DicomFileWriter
{
    internal static byte[] Write(DicomDataset meta, DicomDataset dataset)
    {
        // The header follows the dataset, so a file whose UIDs were replaced keeps none of the old ones.
        if (dataset.TryGetSingleValue(DicomTag.SOPClassUID, out string sopClass))
            meta.AddOrUpdate(DicomTag.MediaStorageSOPClassUID, sopClass);
        if (dataset.TryGetSingleValue(DicomTag.SOPInstanceUID, out string sopInstance))
            meta.AddOrUpdate(DicomTag.MediaStorageSOPInstanceUID, sopInstance);
        if (!meta.TryGetSingleValue(DicomTag.TransferSyntaxUID, out string syntax))
            meta.AddOrUpdate(DicomTag.TransferSyntaxUID, syntax = DicomFileReader.ImplicitVRLittleEndian);
        if (!meta.Contains(DicomTag.FileMetaInformationVersion))
            meta.AddOrUpdate(DicomTag.FileMetaInformationVersion, (byte)0, (byte)1);
        meta.Remove(DicomTag.FileMetaInformationGroupLength);

        var metaBody = new MemoryStream();
        var metaWriter = new BinaryWriter(metaBody);
        WriteDataset(metaWriter, meta, true, Encoding.Latin1);
        metaWriter.Flush();
        meta.AddOrUpdate(DicomTag.FileMetaInformationGroupLength, (uint)metaBody.Length);

        var output = new MemoryStream();
        var writer = new BinaryWriter(output);
        writer.Write(new byte[128]);
        writer.Write("DICM"u8);
        WriteElement(writer, meta.First(i => i.Tag == DicomTag.FileMetaInformationGroupLength), true, Encoding.Latin1);
        metaBody.WriteTo(output);
        // Every syntax other than implicit VR little endian is written here as explicit VR little
        // endian, with no byte swapping or deflate, unlike fo-dicom, which writes big-endian and
        // deflated syntaxes as such.
        WriteDataset(writer, dataset, syntax != DicomFileReader.ImplicitVRLittleEndian, dataset.FallbackEncoding);
        writer.Flush();
        return output.ToArray();
    }

    private static void WriteDataset(BinaryWriter writer, DicomDataset dataset, bool explicitVR, Encoding inherited)
    {
        var encoding = DicomEncoding.Get(dataset, inherited);
        foreach (var item in dataset)
            WriteElement(writer, item, explicitVR, encoding);
    }

    private static void WriteElement(BinaryWriter writer, DicomItem item, bool explicitVR, Encoding encoding)
    {
        switch (item)
        {
            case DicomSequence sequence:
                WriteHeader(writer, item.Tag, DicomVR.SQ, DicomFileReader.UndefinedLength, explicitVR);
                foreach (var child in sequence.Items)
                {
                    WriteItemTag(writer, DicomTag.Item, DicomFileReader.UndefinedLength);
                    WriteDataset(writer, child, explicitVR, encoding);
                    WriteItemTag(writer, DicomTag.ItemDelimitationItem, 0);
                }
                WriteItemTag(writer, DicomTag.SequenceDelimitationItem, 0);
                break;
            case DicomFragmentSequence fragments:
                WriteHeader(writer, item.Tag, item.ValueRepresentation, DicomFileReader.UndefinedLength, explicitVR);
                EncapsulatedPixelData.Write(writer, fragments);
                break;
            case DicomElement element:
                var vr = element.ValueRepresentation;
                var bytes = element.Bytes ?? (element.SourceCodePage == encoding.CodePage ? element.SourceBytes : null)
                    ?? encoding.GetBytes(element.Text!);
                var odd = bytes.Length % 2;
                WriteHeader(writer, item.Tag, vr, (uint)(bytes.Length + odd), explicitVR);
                writer.Write(bytes);
                if (odd == 1)
                    writer.Write(vr == DicomVR.UI || !vr.IsString ? (byte)0 : (byte)' ');
                break;
        }
    }

    private static void WriteHeader(BinaryWriter writer, DicomTag tag, DicomVR vr, uint length, bool explicitVR)
    {
        writer.Write(tag.Group);
        writer.Write(tag.Element);
        if (!explicitVR)
        {
            writer.Write(length);
            return;
        }
        writer.Write(Encoding.ASCII.GetBytes(vr.Code));
        if (vr.IsLongLength)
        {
            writer.Write((ushort)0);
            writer.Write(length);
        }
        else
            writer.Write(checked((ushort)length));
    }

    internal static void WriteItemTag(BinaryWriter writer, DicomTag tag, uint length)
    {
        writer.Write(tag.Group);
        writer.Write(tag.Element);
        writer.Write(length);
    }
}
