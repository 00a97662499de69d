// Stand-in for fo-dicom (FellowOakDicom): datasets, their items and the character sets of their text.
using System.Buffers.Binary;
using System.Collections;
using System.Globalization;
using System.Text;

namespace FellowOakDicom;

public abstract class DicomItem
{
    protected DicomItem(DicomTag tag, DicomVR vr)
    {
        Tag = tag;
        ValueRepresentation = vr;
    }

    public DicomTag Tag { get; }
    internal DicomVR ValueRepresentation { get; }
}

/// <summary>
/// A value: string VRs keep their decoded text (trailing padding removed), the others their
/// little-endian bytes. Text read from a file also keeps the bytes it was read from, so it is
/// written back unchanged while the character set stays the same.
/// </summary>
public class DicomElement : DicomItem
{
    internal DicomElement(DicomTag tag, DicomVR vr, string? text, byte[]? bytes) : base(tag, vr)
    {
        Text = text;
        Bytes = bytes;
    }

    internal string? Text { get; }
    internal byte[]? Bytes { get; }
    internal byte[]? SourceBytes { get; private init; }
    internal int SourceCodePage { get; private init; }

    internal static DicomElement Create(DicomTag tag, DicomVR vr, string text) => new(tag, vr, text, null);

    internal static DicomElement Create(DicomTag tag, DicomVR vr, byte[] read, Encoding encoding) =>
        new(tag, vr, encoding.GetString(read).TrimEnd(' ', '\0'), null) { SourceBytes = read, SourceCodePage = encoding.CodePage };

    internal static DicomElement Create(DicomTag tag, DicomVR vr, byte[] bytes) =>
        vr == DicomVR.OB ? new DicomOtherByte(tag, bytes) : new DicomElement(tag, vr, null, bytes);

    public int Count => Text is not null
        ? Text.Length == 0 ? 0 : ValueRepresentation.IsSingleText ? 1 : Text.Count(c => c == '\\') + 1
        : Bytes!.Length / ValueRepresentation.ValueSize;

    /// <summary>string[] gives each value as text; any other T the single value converted.</summary>
    public T Get<T>()
    {
        if (typeof(T) == typeof(string[]))
            return (T)(object)Values();
        return Convert<T>(Count > 0 ? ValueText(0) : throw new InvalidOperationException($"{Tag} 没有值"));
    }

    internal string[] Values() => Text is not null && Count > 1
        ? Text.Split('\\').Select(v => v.Trim(' ', '\0')).ToArray()
        : Enumerable.Range(0, Count).Select(ValueText).ToArray();

    internal string WholeText => Text ?? string.Join("\\", Values());

    internal string ValueText(int index)
    {
        var vr = ValueRepresentation;
        if (Text is not null)
            return vr.IsSingleText ? Text : Text.Split('\\')[index].Trim(' ', '\0');
        var s = Bytes.AsSpan(index * vr.ValueSize, vr.ValueSize);
        var inv = CultureInfo.InvariantCulture;
        return vr.Code switch
        {
            "US" or "OW" => BinaryPrimitives.ReadUInt16LittleEndian(s).ToString(inv),
            "SS" => BinaryPrimitives.ReadInt16LittleEndian(s).ToString(inv),
            "UL" or "OL" => BinaryPrimitives.ReadUInt32LittleEndian(s).ToString(inv),
            "SL" => BinaryPrimitives.ReadInt32LittleEndian(s).ToString(inv),
            "FL" or "OF" => BinaryPrimitives.ReadSingleLittleEndian(s).ToString(inv),
            "FD" or "OD" => BinaryPrimitives.ReadDoubleLittleEndian(s).ToString(inv),
            "SV" => BinaryPrimitives.ReadInt64LittleEndian(s).ToString(inv),
            "UV" or "OV" => BinaryPrimitives.ReadUInt64LittleEndian(s).ToString(inv),
            "AT" => new DicomTag(BinaryPrimitives.ReadUInt16LittleEndian(s), BinaryPrimitives.ReadUInt16LittleEndian(s[2..])).ToString(),
            _ => s[0].ToString(inv),
        };
    }

    internal static T Convert<T>(string text)
    {
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        return (T)System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    /// <summary>Writes one value (a number, or its text) into a binary VR's slot.</summary>
    internal static bool TryToBytes(DicomVR vr, object value, Span<byte> s)
    {
        var inv = CultureInfo.InvariantCulture;
        try
        {
            switch (vr.Code)
            {
                case "US" or "OW": BinaryPrimitives.WriteUInt16LittleEndian(s, System.Convert.ToUInt16(value, inv)); break;
                case "SS": BinaryPrimitives.WriteInt16LittleEndian(s, System.Convert.ToInt16(value, inv)); break;
                case "UL" or "OL": BinaryPrimitives.WriteUInt32LittleEndian(s, System.Convert.ToUInt32(value, inv)); break;
                case "SL": BinaryPrimitives.WriteInt32LittleEndian(s, System.Convert.ToInt32(value, inv)); break;
                case "FL" or "OF": BinaryPrimitives.WriteSingleLittleEndian(s, System.Convert.ToSingle(value, inv)); break;
                case "FD" or "OD": BinaryPrimitives.WriteDoubleLittleEndian(s, System.Convert.ToDouble(value, inv)); break;
                case "SV": BinaryPrimitives.WriteInt64LittleEndian(s, System.Convert.ToInt64(value, inv)); break;
                case "UV" or "OV": BinaryPrimitives.WriteUInt64LittleEndian(s, System.Convert.ToUInt64(value, inv)); break;
                case "AT":
                    var tag = value as DicomTag ?? DicomTag.Parse(System.Convert.ToString(value, inv)!);
                    BinaryPrimitives.WriteUInt16LittleEndian(s, tag.Group);
                    BinaryPrimitives.WriteUInt16LittleEndian(s[2..], tag.Element);
                    break;
                default: s[0] = System.Convert.ToByte(value, inv); break;
            }
            return true;
        }
        catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException)
        {
            return false;
        }
    }
}

public class DicomOtherByte : DicomElement
{
    internal DicomOtherByte(DicomTag tag, byte[] bytes) : base(tag, DicomVR.OB, null, bytes)
    {
    }
}

public class DicomSequence : DicomItem
{
    internal DicomSequence(DicomTag tag, IEnumerable<DicomDataset> items) : base(tag, DicomVR.SQ)
    {
        Items = items.ToList();
    }

    public List<DicomDataset> Items { get; }
}

/// <summary>Encapsulated (compressed) pixel data, kept as the file holds it.</summary>
public class DicomFragmentSequence : DicomItem
{
    internal DicomFragmentSequence(DicomTag tag, DicomVR vr) : base(tag, vr)
    {
    }

    /// <summary>The first item: the basic offset table, often empty.</summary>
    internal byte[] OffsetTable { get; set; } = [];
    internal List<byte[]> Fragments { get; } = new();
}

public class DicomDataset : IEnumerable<DicomItem>
{
    private readonly SortedDictionary<DicomTag, DicomItem> _items = new();

    /// <summary>Decodes and encodes text when the character set is absent or not one the stand-in knows.</summary>
    internal Encoding FallbackEncoding { get; set; } = DicomEncoding.DefaultFallback;

    public bool Contains(DicomTag tag) => _items.ContainsKey(tag);

    public DicomDataset Remove(DicomTag tag)
    {
        _items.Remove(tag);
        return this;
    }

    internal void Add(DicomItem item) => _items[item.Tag] = item;

    /// <summary>
    /// The VR is the present element's, else the dictionary's first. Null values are left out, so a
    /// null value or array gives an empty element.
    /// </summary>
    public DicomDataset AddOrUpdate<T>(DicomTag tag, params T[]? values)
    {
        var vr = _items.TryGetValue(tag, out var old) ? old.ValueRepresentation : tag.DictionaryEntry.ValueRepresentations[0];
        var list = (values ?? []).Where(v => v is not null).Cast<object>().ToList();
        var inv = CultureInfo.InvariantCulture;

        if (vr == DicomVR.SQ)
        {
            list.RemoveAll(v => v is string { Length: 0 });
            if (list.Any(v => v is not DicomDataset))
                throw new ArgumentException($"{tag} 是序列，只能放入数据集");
            Add(new DicomSequence(tag, list.Cast<DicomDataset>()));
        }
        else if (vr.IsString)
            Add(DicomElement.Create(tag, vr, string.Join("\\", list.Select(v => System.Convert.ToString(v, inv)))));
        else if (vr.IsOther && list.Count > 0 && list.All(v => v is byte))
            Add(DicomElement.Create(tag, vr, list.Cast<byte>().ToArray()));
        else if (vr.IsOther && list.Count > 0 && list.All(v => v is string))
            Add(DicomElement.Create(tag, vr, Encoding.UTF8.GetBytes(string.Join("\\", list))));
        else
        {
            list = list.SelectMany(v => v is string s ? s.Split('\\').Where(t => t.Trim().Length > 0).Cast<object>() : new[] { v }).ToList();
            var bytes = new byte[list.Count * vr.ValueSize];
            for (int i = 0; i < list.Count; i++)
            {
                if (!DicomElement.TryToBytes(vr, list[i], bytes.AsSpan(i * vr.ValueSize, vr.ValueSize)))
                    throw new DicomValidationException($"值“{list[i]}”不能写入 {vr} 类型的标签 {tag}");
            }
            Add(DicomElement.Create(tag, vr, bytes));
        }
        return this;
    }

    /// <summary>Never throws: a missing, empty, multi-valued or unconvertible value gives the default.</summary>
    public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue) =>
        TryGetSingleValue(tag, out T value) ? value : defaultValue;

    /// <summary>
    /// False when the tag is absent, is not a plain element, or has not exactly one value that
    /// converts to T; numbers come from IS/DS text or binary values.
    /// </summary>
    public bool TryGetSingleValue<T>(DicomTag tag, out T value)
    {
        value = default!;
        if (!_items.TryGetValue(tag, out var item) || item is not DicomElement element || element.Count != 1)
            return false;
        try
        {
            value = DicomElement.Convert<T>(element.ValueText(0));
            return true;
        }
        catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException)
        {
            return false;
        }
    }

    /// <summary>The whole value, several values joined with a backslash.</summary>
    public bool TryGetString(DicomTag tag, out string value)
    {
        value = default!;
        if (!_items.TryGetValue(tag, out var item) || item is not DicomElement element)
            return false;
        value = element.WholeText;
        return true;
    }

    public IEnumerator<DicomItem> GetEnumerator() => _items.Values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Maps Specific Character Set to a .NET encoding.</summary>
internal static class DicomEncoding
{
    /// <summary>UTF-8, a superset of the default repertoire.</summary>
    internal static readonly Encoding DefaultFallback = new UTF8Encoding(false);

    static DicomEncoding() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// The first term that is not the default repertoire decides; absent or default-only text and
    /// unknown terms take the fallback.
    /// </summary>
    internal static Encoding Get(DicomDataset dataset, Encoding inherited)
    {
        if (!dataset.TryGetString(DicomTag.SpecificCharacterSet, out var charset))
            return inherited;
        foreach (var term in charset.Split('\\').Select(t => t.Trim()).Where(t => t.Length > 0))
        {
            switch (term)
            {
                case "ISO_IR 6" or "ISO 2022 IR 6": continue;
                case "ISO_IR 100" or "ISO 2022 IR 100": return Encoding.Latin1;
                case "ISO_IR 192": return new UTF8Encoding(false);
                case "GB18030": return Encoding.GetEncoding(54936);
                case "GBK": return Encoding.GetEncoding(936);
                default: return dataset.FallbackEncoding;
            }
        }
        return dataset.FallbackEncoding;
    }
}
