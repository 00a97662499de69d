/*
 * Plain data shapes for JSON tag-editing settings: a TagConfigJson holds the current selection,
 * input and output folders, and named EditTagConfigJson sets. Each set lists EditTagModel entries
 * that pair a tag Value with a new value and an action code. TagDictionary's Description and
 * IsChecked carry JsonIgnore, so System.Text.Json neither writes nor reads them.
 */
using System.Text.Json.Serialization;

namespace DicomEditor.Models.Data;

public class EditTagConfigJson
{
    public string ConfigNo { get; set; } = "";
    public string ConfigName { get; set; } = "";
    public List<EditTagModel> TagsConfig { get; set; }
}

public class TagConfigJson
{
    public string CurrentUse { get; set; }

    public string InputFolder { get; set; }
    public string OutputFolder { get; set; }

    public List<EditTagConfigJson> Configs { get; set; } = [];
}

public class DefaultTagConfigJson
{
    public bool IsShowConfigButtons { get; set; }
    
    public List<EditTagConfigJson> Configs { get; set; }
}

public class EditTagModel : TagDictionary
{
    public string? NewValue { get; set; }

    public string? ActionCode { get; set; }

    /// <summary>
    /// The copy takes only Value, ActionCode and NewValue. Description and IsChecked fall back to
    /// null and false.
    /// </summary>
    public EditTagModel Clone()
    {
        return new EditTagModel
        {
            Value = Value,
            ActionCode = ActionCode,
            NewValue = NewValue
        };
    }
};

public class TagDictionary
{
    public required string Value { get; set; }

    [JsonIgnore]
    public string? Description { get; set; }

    [JsonIgnore]
    public bool IsChecked { get; set; }
}

/// <summary>
/// A text and value pair, with no defaults, so both stay null until assigned.
/// </summary>
public class ComboDataModel
{
    public string Text { get; set; }
    
    public string Value { get; set; }
}
