// Stand-in for fo-dicom (FellowOakDicom): encapsulated (compressed) pixel data, read and written as
// its items; the stand-in decodes no compression.
using FellowOakDicom.IO.Reader;
using FellowOakDicom.IO.Writer;
using System.IO;

namespace FellowOakDicom.Imaging.Codec;

internal static class EncapsulatedPixelData
{
    /// <summary>Reads the items after an undefined-length header, up to the sequence delimiter.</summary>
    internal static DicomFragmentSequence Read(DicomFileReader reader, DicomTag tag, DicomVR vr)
    {
        var sequence = new DicomFragmentSequence(tag, vr);
        bool first = true;
        while (true)
        {
            var itemTag = reader.ReadTag();
            var length = reader.ReadUInt32();
            if (itemTag == DicomTag.SequenceDelimitationItem)
                return sequence;
            if (itemTag != DicomTag.Item || length == DicomFileReader.UndefinedLength)
                throw new InvalidDataException($"压缩像素数据 {tag} 中应为定长条目，实际为 {itemTag}");
            var bytes = reader.ReadBytes(length);
            if (first)
                sequence.OffsetTable = bytes;
            else
                sequence.Fragments.Add(bytes);
            first = false;
        }
    }

    /// <summary>Writes the offset table, the fragments (padded to even length) and the delimiter.</summary>
    internal static void Write(BinaryWriter writer, DicomFragmentSequence sequence)
    {
        foreach (var bytes in sequence.Fragments.Prepend(sequence.OffsetTable))
        {
            DicomFileWriter.WriteItemTag(writer, DicomTag.Item, (uint)(bytes.Length + bytes.Length % 2));
            writer.Write(bytes);
            if (bytes.Length % 2 == 1)
                writer.Write((byte)0);
        }
        DicomFileWriter.WriteItemTag(writer, DicomTag.SequenceDelimitationItem, 0);
    }
}
