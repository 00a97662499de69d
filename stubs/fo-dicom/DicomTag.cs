// Stand-in for fo-dicom (FellowOakDicom): tags, a small data dictionary and the value representations.
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FellowOakDicom;

/// <summary>
/// Gives each tag a 32-bit key, group in the high half and element in the low half, so (0010,0020)
/// becomes 0x00100020; equality, hashing and ordering all use it, which sorts tags by group and
/// then element. DicomDictionary.Default is built once from the text table. Each line there is
/// split into a tag, one or more VR codes separated by slashes, and a name.
/// DicomTag.DictionaryEntry looks tags up in this table. Each DicomVR registers itself by code as
/// its static field is set, and DicomVR.Parse then finds it by code. ValidateString checks text
/// against the length, character and form rules of its VR.
/// </summary>
public sealed class DicomTag : IEquatable<DicomTag>, IComparable<DicomTag>
{
    /// <summary>
    /// The constructor is internal in this stub, so code outside it cannot build a tag from a group
    /// and an element; fo-dicom's DicomTag constructor is public.
    /// </summary>
    internal DicomTag(ushort group, ushort element)
    {
        Group = group;
        Element = element;
    }

    public ushort Group { get; }
    public ushort Element { get; }

    public DicomDictionaryEntry DictionaryEntry => DicomDictionary.Default[this];

    private uint Key => (uint)Group << 16 | Element;

    /// <summary>Reads "(gggg,eeee)"; the brackets may be left out.</summary>
    public static DicomTag Parse(string text)
    {
        var m = Regex.Match(text ?? "", @"^\s*\(?\s*([0-9A-Fa-f]{4})\s*,\s*([0-9A-Fa-f]{4})\s*\)?\s*$");
        if (!m.Success)
            throw new FormatException($"无法解析DICOM标签：{text}");
        return new DicomTag(ushort.Parse(m.Groups[1].Value, NumberStyles.HexNumber),
            ushort.Parse(m.Groups[2].Value, NumberStyles.HexNumber));
    }

    public override string ToString() => $"({Group:X4},{Element:X4})";
    public bool Equals(DicomTag? other) => other is not null && Key == other.Key;
    public override bool Equals(object? obj) => Equals(obj as DicomTag);
    public override int GetHashCode() => (int)Key;
    public int CompareTo(DicomTag? other) => other is null ? 1 : Key.CompareTo(other.Key);
    public static bool operator ==(DicomTag? a, DicomTag? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(DicomTag? a, DicomTag? b) => !(a == b);

    /// <summary>
    /// Several named tags here are internal, while fo-dicom exposes each tag of its dictionary as a
    /// public static field.
    /// </summary>
    internal static readonly DicomTag FileMetaInformationGroupLength = new(0x0002, 0x0000);
    internal static readonly DicomTag FileMetaInformationVersion = new(0x0002, 0x0001);
    internal static readonly DicomTag MediaStorageSOPClassUID = new(0x0002, 0x0002);
    internal static readonly DicomTag MediaStorageSOPInstanceUID = new(0x0002, 0x0003);
    internal static readonly DicomTag TransferSyntaxUID = new(0x0002, 0x0010);
    public static readonly DicomTag SpecificCharacterSet = new(0x0008, 0x0005);
    internal static readonly DicomTag SOPClassUID = new(0x0008, 0x0016);
    public static readonly DicomTag SOPInstanceUID = new(0x0008, 0x0018);
    public static readonly DicomTag InstitutionName = new(0x0008, 0x0080);
    public static readonly DicomTag StudyDescription = new(0x0008, 0x1030);
    public static readonly DicomTag SeriesDescription = new(0x0008, 0x103E);
    public static readonly DicomTag ManufacturerModelName = new(0x0008, 0x1090);
    public static readonly DicomTag PatientName = new(0x0010, 0x0010);
    public static readonly DicomTag PatientID = new(0x0010, 0x0020);
    public static readonly DicomTag PatientBirthDate = new(0x0010, 0x0030);
    public static readonly DicomTag PatientSex = new(0x0010, 0x0040);
    public static readonly DicomTag StudyInstanceUID = new(0x0020, 0x000D);
    public static readonly DicomTag SeriesInstanceUID = new(0x0020, 0x000E);
    public static readonly DicomTag StudyID = new(0x0020, 0x0010);
    public static readonly DicomTag SeriesNumber = new(0x0020, 0x0011);
    public static readonly DicomTag InstanceNumber = new(0x0020, 0x0013);
    internal static readonly DicomTag SamplesPerPixel = new(0x0028, 0x0002);
    internal static readonly DicomTag PhotometricInterpretation = new(0x0028, 0x0004);
    internal static readonly DicomTag PlanarConfiguration = new(0x0028, 0x0006);
    internal static readonly DicomTag NumberOfFrames = new(0x0028, 0x0008);
    internal static readonly DicomTag Rows = new(0x0028, 0x0010);
    internal static readonly DicomTag Columns = new(0x0028, 0x0011);
    internal static readonly DicomTag BitsAllocated = new(0x0028, 0x0100);
    internal static readonly DicomTag BitsStored = new(0x0028, 0x0101);
    internal static readonly DicomTag PixelRepresentation = new(0x0028, 0x0103);
    internal static readonly DicomTag WindowCenter = new(0x0028, 0x1050);
    internal static readonly DicomTag WindowWidth = new(0x0028, 0x1051);
    internal static readonly DicomTag RescaleIntercept = new(0x0028, 0x1052);
    internal static readonly DicomTag RescaleSlope = new(0x0028, 0x1053);
    public static readonly DicomTag ImageHorizontalFlip = new(0x0070, 0x0041);
    public static readonly DicomTag ImageRotation = new(0x0070, 0x0042);
    public static readonly DicomTag PixelData = new(0x7FE0, 0x0010);
    public static readonly DicomTag Item = new(0xFFFE, 0xE000);
    internal static readonly DicomTag ItemDelimitationItem = new(0xFFFE, 0xE00D);
    internal static readonly DicomTag SequenceDelimitationItem = new(0xFFFE, 0xE0DD);
}

public sealed class DicomDictionaryEntry
{
    internal DicomDictionaryEntry(DicomTag tag, string name, DicomVR[] valueRepresentations)
    {
        Tag = tag;
        Name = name;
        ValueRepresentations = valueRepresentations;
    }

    public DicomTag Tag { get; }
    public string Name { get; }
    public DicomVR[] ValueRepresentations { get; }
}

/// <summary>
/// A plain table of the tags the program names and a modest set of common ones, not the whole
/// standard; any other tag, private ones too, is "Unknown" with VR UN.
/// </summary>
public sealed class DicomDictionary : IEnumerable<DicomDictionaryEntry>
{
    public static DicomDictionary Default { get; } = new();

    private readonly SortedDictionary<DicomTag, DicomDictionaryEntry> _entries = new();

    private DicomDictionary()
    {
        foreach (var line in Table.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = line.Split(' ', 3);
            var tag = DicomTag.Parse(parts[0]);
            _entries[tag] = new DicomDictionaryEntry(tag, parts[2], parts[1].Split('/').Select(DicomVR.Parse).ToArray());
        }
    }

    internal DicomDictionaryEntry this[DicomTag tag] =>
        _entries.TryGetValue(tag, out var entry) ? entry : new DicomDictionaryEntry(tag, "Unknown", [DicomVR.UN]);

    public IEnumerator<DicomDictionaryEntry> GetEnumerator() => _entries.Values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private const string Table = """
        0002,0000 UL File Meta Information Group Length
        0002,0001 OB File Meta Information Version
        0002,0002 UI Media Storage SOP Class UID
        0002,0003 UI Media Storage SOP Instance UID
        0002,0010 UI Transfer Syntax UID
        0002,0012 UI Implementation Class UID
        0002,0013 SH Implementation Version Name
        0002,0016 AE Source Application Entity Title
        0002,0017 AE Sending Application Entity Title
        0002,0018 AE Receiving Application Entity Title
        0002,0100 UI Private Information Creator UID
        0002,0102 OB Private Information
        0008,0005 CS Specific Character Set
        0008,0008 CS Image Type
        0008,0012 DA Instance Creation Date
        0008,0013 TM Instance Creation Time
        0008,0016 UI SOP Class UID
        0008,0018 UI SOP Instance UID
        0008,0020 DA Study Date
        0008,0021 DA Series Date
        0008,0022 DA Acquisition Date
        0008,0023 DA Content Date
        0008,0030 TM Study Time
        0008,0031 TM Series Time
        0008,0032 TM Acquisition Time
        0008,0033 TM Content Time
        0008,0050 SH Accession Number
        0008,0060 CS Modality
        0008,0064 CS Conversion Type
        0008,0070 LO Manufacturer
        0008,0080 LO Institution Name
        0008,0081 ST Institution Address
        0008,0090 PN Referring Physician's Name
        0008,1010 SH Station Name
        0008,1030 LO Study Description
        0008,103E LO Series Description
        0008,1040 LO Institutional Department Name
        0008,1050 PN Performing Physician's Name
        0008,1060 PN Name of Physician(s) Reading Study
        0008,1070 PN Operators' Name
        0008,1090 LO Manufacturer's Model Name
        0008,1140 SQ Referenced Image Sequence
        0008,1150 UI Referenced SOP Class UID
        0008,1155 UI Referenced SOP Instance UID
        0008,2111 ST Derivation Description
        0010,0010 PN Patient's Name
        0010,0020 LO Patient ID
        0010,0030 DA Patient's Birth Date
        0010,0032 TM Patient's Birth Time
        0010,0040 CS Patient's Sex
        0010,1000 LO Other Patient IDs
        0010,1001 PN Other Patient Names
        0010,1010 AS Patient's Age
        0010,1020 DS Patient's Size
        0010,1030 DS Patient's Weight
        0010,2160 SH Ethnic Group
        0010,4000 LT Patient Comments
        0018,0015 CS Body Part Examined
        0018,0050 DS Slice Thickness
        0018,0060 DS KVP
        0018,0088 DS Spacing Between Slices
        0018,1000 LO Device Serial Number
        0018,1020 LO Software Versions
        0018,1030 LO Protocol Name
        0018,5100 CS Patient Position
        0020,000D UI Study Instance UID
        0020,000E UI Series Instance UID
        0020,0010 SH Study ID
        0020,0011 IS Series Number
        0020,0012 IS Acquisition Number
        0020,0013 IS Instance Number
        0020,0020 CS Patient Orientation
        0020,0032 DS Image Position (Patient)
        0020,0037 DS Image Orientation (Patient)
        0020,0052 UI Frame of Reference UID
        0020,1041 DS Slice Location
        0020,4000 LT Image Comments
        0028,0002 US Samples per Pixel
        0028,0004 CS Photometric Interpretation
        0028,0006 US Planar Configuration
        0028,0008 IS Number of Frames
        0028,0009 AT Frame Increment Pointer
        0028,0010 US Rows
        0028,0011 US Columns
        0028,0030 DS Pixel Spacing
        0028,0034 IS Pixel Aspect Ratio
        0028,0100 US Bits Allocated
        0028,0101 US Bits Stored
        0028,0102 US High Bit
        0028,0103 US Pixel Representation
        0028,0106 US/SS Smallest Image Pixel Value
        0028,0107 US/SS Largest Image Pixel Value
        0028,1050 DS Window Center
        0028,1051 DS Window Width
        0028,1052 DS Rescale Intercept
        0028,1053 DS Rescale Slope
        0028,1054 LO Rescale Type
        0028,1101 US/SS Red Palette Color Lookup Table Descriptor
        0028,1102 US/SS Green Palette Color Lookup Table Descriptor
        0028,1103 US/SS Blue Palette Color Lookup Table Descriptor
        0028,1201 OW Red Palette Color Lookup Table Data
        0028,1202 OW Green Palette Color Lookup Table Data
        0028,1203 OW Blue Palette Color Lookup Table Data
        0028,2110 CS Lossy Image Compression
        0028,7FE0 UR Pixel Data Provider URL
        0032,1060 LO Requested Procedure Description
        0040,0244 DA Performed Procedure Step Start Date
        0040,0245 TM Performed Procedure Step Start Time
        0040,0253 SH Performed Procedure Step ID
        0040,0254 LO Performed Procedure Step Description
        0070,0041 CS Image Horizontal Flip
        0070,0042 US Image Rotation
        7FE0,0010 OB/OW Pixel Data
        FFFE,E000 UN Item
        FFFE,E00D UN Item Delimitation Item
        FFFE,E0DD UN Sequence Delimitation Item
        """;
}

public sealed class DicomVR
{
    private static readonly Dictionary<string, DicomVR> ByCode = new();

    /// <param name="maxLength">characters per value for text, 0 for none</param>
    /// <param name="size">bytes per value for binary VRs, 0 for text and SQ</param>
    private DicomVR(string code, int maxLength, int size, bool longLength)
    {
        Code = code;
        MaxLength = maxLength;
        ValueSize = size;
        IsLongLength = longLength;
        ByCode[code] = this;
    }

    public string Code { get; }
    internal int MaxLength { get; }
    internal int ValueSize { get; }
    /// <summary>Explicit VR: two reserved bytes and a 32-bit length.</summary>
    internal bool IsLongLength { get; }
    internal bool IsString => ValueSize == 0 && Code != "SQ";
    /// <summary>One value that may hold backslashes.</summary>
    internal bool IsSingleText => Code is "LT" or "ST" or "UT" or "UR";
    /// <summary>Text in the dataset's character set; the other string VRs take only the default repertoire.</summary>
    internal bool UsesCharacterSet => Code is "SH" or "LO" or "ST" or "LT" or "UT" or "PN" or "UC";
    /// <summary>OB, OD, OF, OL, OV, OW and UN: a run of binary words.</summary>
    internal bool IsOther => Code[0] == 'O' || Code == "UN";

    /// <summary>
    /// These VR fields are internal in this stub, while fo-dicom exposes each VR, such as
    /// DicomVR.CS, as a public static field.
    /// </summary>
    internal static readonly DicomVR AE = new("AE", 16, 0, false);
    internal static readonly DicomVR AS = new("AS", 4, 0, false);
    internal static readonly DicomVR AT = new("AT", 0, 4, false);
    internal static readonly DicomVR CS = new("CS", 16, 0, false);
    internal static readonly DicomVR DA = new("DA", 8, 0, false);
    internal static readonly DicomVR DS = new("DS", 16, 0, false);
    internal static readonly DicomVR DT = new("DT", 26, 0, false);
    internal static readonly DicomVR FD = new("FD", 0, 8, false);
    internal static readonly DicomVR FL = new("FL", 0, 4, false);
    internal static readonly DicomVR IS = new("IS", 12, 0, false);
    internal static readonly DicomVR LO = new("LO", 64, 0, false);
    internal static readonly DicomVR LT = new("LT", 10240, 0, false);
    internal static readonly DicomVR OB = new("OB", 0, 1, true);
    internal static readonly DicomVR OD = new("OD", 0, 8, true);
    internal static readonly DicomVR OF = new("OF", 0, 4, true);
    internal static readonly DicomVR OL = new("OL", 0, 4, true);
    internal static readonly DicomVR OV = new("OV", 0, 8, true);
    internal static readonly DicomVR OW = new("OW", 0, 2, true);
    internal static readonly DicomVR PN = new("PN", 64, 0, false);
    internal static readonly DicomVR SH = new("SH", 16, 0, false);
    internal static readonly DicomVR SL = new("SL", 0, 4, false);
    internal static readonly DicomVR SQ = new("SQ", 0, 0, true);
    internal static readonly DicomVR SS = new("SS", 0, 2, false);
    internal static readonly DicomVR ST = new("ST", 1024, 0, false);
    internal static readonly DicomVR SV = new("SV", 0, 8, true);
    internal static readonly DicomVR TM = new("TM", 14, 0, false);
    internal static readonly DicomVR UC = new("UC", 0, 0, true);
    internal static readonly DicomVR UI = new("UI", 64, 0, false);
    internal static readonly DicomVR UL = new("UL", 0, 4, false);
    internal static readonly DicomVR UN = new("UN", 0, 1, true);
    internal static readonly DicomVR UR = new("UR", 0, 0, true);
    internal static readonly DicomVR US = new("US", 0, 2, false);
    internal static readonly DicomVR UT = new("UT", 0, 0, true);
    internal static readonly DicomVR UV = new("UV", 0, 8, true);

    internal static DicomVR Parse(string code) =>
        ByCode.TryGetValue(code, out var vr) ? vr : throw new FormatException($"未知的值表示（VR）：{code}");

    public override string ToString() => Code;

    /// <summary>
    /// Throws DicomValidationException when the text breaks this VR's length, character or form
    /// rules; each value of a backslash-separated list is checked. Null or empty passes.
    /// </summary>
    public void ValidateString(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return;
        foreach (var v in IsSingleText ? [value] : value.Split('\\'))
        {
            var reason = Check(v);
            if (reason != null)
                throw new DicomValidationException($"值“{v}”不符合 {Code} 的要求：{reason}");
        }
    }

    private string? Check(string v)
    {
        if (MaxLength > 0 && Code != "PN" && v.Length > MaxLength)
            return $"长度不能超过{MaxLength}个字符";
        if (v.Any(c => char.IsControl(c) && c != '\u001b' && !(IsSingleText && c is '\r' or '\n' or '\t' or '\f')))
            return "不能含有控制字符";
        if (IsString && !UsesCharacterSet && v.Any(c => c > '\u007e'))
            return "只能使用ASCII字符";
        var t = v.Trim();
        if (t.Length == 0)
            return null;
        var inv = CultureInfo.InvariantCulture;
        return Code switch
        {
            "PN" when v.Split('=').Any(g => g.Length > 64) => "每个组成部分不能超过64个字符",
            "CS" when !Regex.IsMatch(v, "^[A-Z0-9_ ]*$") => "只能使用大写字母、数字、空格和下划线",
            "DA" when !DateTime.TryParseExact(t, "yyyyMMdd", inv, DateTimeStyles.None, out _) => "日期格式应为YYYYMMDD",
            "TM" when !Regex.IsMatch(t, @"^([01]\d|2[0-3])([0-5]\d(([0-5]\d|60)(\.\d{1,6})?)?)?$") => "时间格式应为HHMMSS.FFFFFF",
            "AS" when !Regex.IsMatch(t, @"^\d{3}[DWMY]$") => "年龄格式应为三位数字加D、W、M或Y",
            "UI" when !Regex.IsMatch(v.TrimEnd('\0'), @"^(0|[1-9]\d*)(\.(0|[1-9]\d*))*$") => "UID只能由数字和点组成，且各段不能以0开头",
            "IS" when !int.TryParse(t, NumberStyles.AllowLeadingSign, inv, out _) => "应为-2147483648到2147483647之间的整数",
            "DS" when !Regex.IsMatch(t, @"^[+-]?(\d+(\.\d*)?|\.\d+)([eE][+-]?\d+)?$") => "应为十进制数",
            "US" or "SS" or "UL" or "SL" or "FL" or "FD" or "SV" or "UV" when !DicomElement.TryToBytes(this, t, new byte[ValueSize]) => "不是有效的数值",
            _ => null,
        };
    }
}

public class DicomValidationException : Exception
{
    /// <summary>
    /// This stub's exception takes only a message, while fo-dicom's DicomValidationException is
    /// built from the offending content, its VR and a message.
    /// </summary>
    public DicomValidationException(string message) : base(message)
    {
    }
}
