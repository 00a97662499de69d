// Stand-in for fo-dicom (FellowOakDicom): reads a DICOM Part 10 file.
using FellowOakDicom.Imaging.Codec;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace FellowOakDicom.IO.Reader;

/// <summary>
/// The group 0002 meta in explicit VR little endian, then the dataset in implicit or explicit VR
/// little endian; encapsulated pixel data stays as its fragments.
/// </summary>
internal sealed class DicomFileReader
{
    internal const uint UndefinedLength = 0xFFFFFFFF;
    internal const string ImplicitVRLittleEndian = "1.2.840.10008.1.2";

    private readonly byte[] _data;
    private int _pos;
    private bool _explicitVR = true;

    private DicomFileReader(byte[] data, int position)
    {
        _data = data;
        _pos = position;
    }

    internal static bool HasPrefix(byte[] data) => data.Length >= 132 && data.AsSpan(128, 4).SequenceEqual("DICM"u8);

    internal static (DicomDataset Meta, DicomDataset Dataset) Read(byte[] data, Encoding fallback)
    {
        if (!HasPrefix(data))
            throw new InvalidDataException("不是有效的DICOM文件：缺少128字节前导和DICM标记");
        var reader = new DicomFileReader(data, 132);

        var meta = new DicomDataset { FallbackEncoding = Encoding.Latin1 };
        while (reader._pos + 4 <= data.Length && BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(reader._pos)) == 0x0002)
            meta.Add(reader.ReadElement(reader.ReadTag(), meta, Encoding.Latin1));

        var syntax = meta.GetSingleValueOrDefault(DicomTag.TransferSyntaxUID, ImplicitVRLittleEndian);
        // This stub refuses explicit VR big endian and deflated explicit VR little endian, while
        // fo-dicom reads both.
        if (syntax is "1.2.840.10008.1.2.2" or "1.2.840.10008.1.2.1.99")
            throw new NotSupportedException($"不支持的传输语法：{syntax}");
        reader._explicitVR = syntax != ImplicitVRLittleEndian;

        var dataset = new DicomDataset { FallbackEncoding = fallback };
        reader.ReadDataset(dataset, data.Length, fallback);
        return (meta, dataset);
    }

    internal DicomTag ReadTag() => new(ReadUInt16(), ReadUInt16());

    internal ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));

    internal uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));

    internal byte[] ReadBytes(uint length) => Take(length).ToArray();

    private ReadOnlySpan<byte> Take(uint length)
    {
        if (length > _data.Length - _pos)
            throw new InvalidDataException($"DICOM文件不完整：位置 {_pos} 处需要 {length} 字节");
        var span = _data.AsSpan(_pos, (int)length);
        _pos += (int)length;
        return span;
    }

    /// <summary>Reads up to <paramref name="end"/> or an item delimiter.</summary>
    private void ReadDataset(DicomDataset dataset, long end, Encoding encoding)
    {
        while (_pos < end)
        {
            var tag = ReadTag();
            if (tag == DicomTag.ItemDelimitationItem)
            {
                ReadUInt32();
                return;
            }
            var item = ReadElement(tag, dataset, encoding);
            // Group lengths outside the meta are retired and would go stale on editing.
            if (tag.Element == 0x0000)
                continue;
            dataset.Add(item);
            if (tag == DicomTag.SpecificCharacterSet)
                encoding = DicomEncoding.Get(dataset, encoding);
        }
    }

    private DicomItem ReadElement(DicomTag tag, DicomDataset owner, Encoding encoding)
    {
        DicomVR vr;
        uint length;
        if (_explicitVR)
        {
            vr = DicomVR.Parse(Encoding.ASCII.GetString(Take(2)));
            if (vr.IsLongLength)
            {
                Take(2);
                length = ReadUInt32();
            }
            else
                length = ReadUInt16();
        }
        else
        {
            length = ReadUInt32();
            vr = tag == DicomTag.PixelData ? DicomVR.OW : tag.DictionaryEntry.ValueRepresentations[0];
            if (length == UndefinedLength && vr != DicomVR.OW)
                vr = DicomVR.SQ;
        }

        if (vr == DicomVR.SQ)
            return ReadSequence(tag, length, owner, encoding, _explicitVR);
        // An undefined-length UN holds a sequence in implicit VR.
        if (vr == DicomVR.UN && length == UndefinedLength)
            return ReadSequence(tag, length, owner, encoding, false);
        if (length == UndefinedLength)
            return EncapsulatedPixelData.Read(this, tag, vr);

        var bytes = ReadBytes(length);
        return vr.IsString ? DicomElement.Create(tag, vr, bytes, encoding) : DicomElement.Create(tag, vr, bytes);
    }

    private DicomSequence ReadSequence(DicomTag tag, uint length, DicomDataset owner, Encoding encoding, bool explicitVR)
    {
        var outer = _explicitVR;
        _explicitVR = explicitVR;
        var items = new List<DicomDataset>();
        long end = length == UndefinedLength ? _data.Length : _pos + length;
        while (_pos < end)
        {
            var itemTag = ReadTag();
            var itemLength = ReadUInt32();
            if (itemTag == DicomTag.SequenceDelimitationItem)
                break;
            if (itemTag != DicomTag.Item)
                throw new InvalidDataException($"序列 {tag} 中应为条目，实际为 {itemTag}");
            var item = new DicomDataset { FallbackEncoding = owner.FallbackEncoding };
            ReadDataset(item, itemLength == UndefinedLength ? _data.Length : _pos + itemLength, encoding);
            items.Add(item);
        }
        _explicitVR = outer;
        return new DicomSequence(tag, items);
    }
}
