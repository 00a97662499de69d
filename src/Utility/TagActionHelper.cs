/*
 * Rewrites DICOM datasets from a list of edit-tag models. ApplyTagConfigurations sets or removes
 * tags exactly as configured, ApplyDataMasking replaces values with generated ones, ApplyCopyData
 * copies chosen tags into a second dataset, and CheckForSensitiveTags builds a warning text.
 * Masked values come from TagGenerateHelper and are cached in TagDictionary under a key made from
 * each file's patient fields. Because of that cache, files with the same patient fields get the
 * same replacements across calls until ResetTagDictionary empties it.
 */
using DicomEditor.Models.Data;
using FellowOakDicom;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Windows;

namespace DicomEditor.Utility
{
    public class TagActionHelper
    {
        /// <summary>
        /// These patient tags are joined into the cache key by GenerateCheckKeys. The first key
        /// enumerated is also regenerated whenever the patient name is masked.
        /// </summary>
        private static readonly Dictionary<string, string> DuplicateTags = new()
        {
            {"(0010,0020)","Patient ID" },
            {"(0010,0010)","Patient Name" },
            {"(0010,0040)","Patient Sex" },
            {"(0010,1010)","Patient Age" },
        };

        /// <summary>
        /// Tags listed here are never touched by ApplyDataMasking, even if a masking rule names
        /// them.
        /// </summary>
        private static readonly Dictionary<string,string > SkipTags = new()
        {
            { "(0008,103E)","Series description"},
        };

        /// <summary>
        /// 配置中的敏感dicom
        /// </summary>
        private static readonly Dictionary<string, string> AllCheckTags = new()
        {
            {"(0010,0010)","Patient Name" },
            {"(0010,0040)","Patient Sex" },
            {"(0010,1010)","Patient Age" },
            {"(0008,0080)","Institution Name" },
            {"(0008,0070)","Manufacturer" },
            {"(0020,0010)","Study ID" },
            {"(0008,0020)","Study Date" },
            {"(0008,0030)","Study Time" },
            {"(0008,1030)","Study description" },
            {"(0020,000D)","Study Instance UID" },
            {"(0020,000E)","Series Instance UID" },
            {"(0008,0021)","Series Date" },
            {"(0008,0031)","Series Time" },
            {"(0008,103E)","Series description" },
            {"(0020,0011)","Series Number" }
        };

        /// <summary>
        /// 关联字典表对应字典，用于批量处理一些关联dicom，value，应对edittags 顺序是按id修改的，要按顺序，且要在修改后面
        /// </summary>
        public ConcurrentDictionary<string, ConcurrentDictionary<string, string>> TagDictionary = new();
        /// <summary>
        /// Every failing tag in ApplyDataMasking and ApplyCopyData is logged here and then skipped.
        /// </summary>
        private ILogger _logger = ActivatorUtilities.GetServiceOrCreateInstance<ILogger>(ServiceProviderFactory.ServiceProvider);

        /// <summary>
        /// Writes each NewValue as given and adds the tag if it is absent. Only an action code
        /// equal to "X" removes a tag. There is no try block, so an unparsable tag string throws to
        /// the caller and leaves the earlier edits applied.
        /// </summary>
        public DicomDataset ApplyTagConfigurations(List<EditTagModel> editTags, DicomDataset dataset)
        {
            if (editTags == null)
                return dataset;

            foreach (var tag in editTags)
            {
                var dtag = DicomTag.Parse(tag.Value);

                if (tag.ActionCode == "X")
                {
                    dataset.Remove(dtag);
                    continue;
                }

                dataset.AddOrUpdate(dtag, tag.NewValue);
            }

            return dataset;
        }

        /// <summary>
        /// 应用数据屏蔽，值和原来不一样
        /// </summary>
        /// <param name="editTags"></param>
        /// <param name="dataset"></param>
        /// <returns></returns>
        public DicomDataset ApplyDataMasking(IReadOnlyList<EditTagModel> editTags, DicomDataset dataset)
        {
            if (editTags == null)
                return dataset;
            // The rules are cloned because the Z branch writes NewValue, and the caller's list
            // must stay unchanged.
            var editTagsClone = editTags.Select(t => t.Clone()).ToList();

            // The key is computed before any edit, so masking the patient fields later in the loop
            // does not change the key for this file.
            var checkKeys = GenerateCheckKeys(dataset);
            foreach (var tag in editTagsClone)
            {
                try
                {
                    // The match is an exact string comparison against the tag text, for example
                    // "(0008,103E)".
                    if (SkipTags.Keys.Contains(tag.Value)) continue;

                    var dtag = DicomTag.Parse(tag.Value);
                    // Masking never adds a tag; rules for tags the file lacks are ignored.
                    if (!dataset.Contains(dtag))
                        continue;

                    // Any action code starting with "X" deletes the tag. This is looser than the
                    // exact "X" test in ApplyTagConfigurations.
                    if (tag.ActionCode.StartsWith("X"))
                    {
                        dataset.Remove(dtag);
                        continue;
                    }

                    dataset.TryGetSingleValue(dtag, out string originalValue);
                    // Only the first VR of the dictionary entry is used. A tag without one yields
                    // a null code, which makes the generator return an empty string.
                    var dTagVr = dtag.DictionaryEntry.ValueRepresentations?[0];

                    string code = dTagVr?.Code;

                    if (tag.ActionCode.StartsWith("Z"))
                    {
                        tag.NewValue = string.Empty;//Z时，设置值为空串
                        dataset.AddOrUpdate(dtag, tag.NewValue);
                        continue;
                    }

                    string value;//U时，按情况设置值

                    // Tags without a case here fall to the default branch, whose value is cached
                    // per patient key and tag.
                    switch (tag.Value)
                    {
                        case "(0008,0080)":
                            value = "Anonymous";
                            break;
                        case "(0008,0018)":
                            // The instance UID gets a fresh numeric UID on every call and is not
                            // cached, so each file gets a different one.
                            value = TagGenerateHelper.GenerateDicomValueByTag(
                                tag.Value,
                                checkKeys, code);
                            break;

                        case "(0020,000D)":
                        case "(0020,000E)":
                            // The original study or series UID is the outer key, so every file of
                            // one study or series gets the same new UID.
                            dataset.TryGetSingleValue(dtag, out string suid);
                            value = AddDictionaryValueByVr(
                                key: suid, subKey: tag.Value,
                                currentValue: originalValue, vrCode: code);
                            break;

                        case "(0010,0040)":
                            value = "O";
                            break;
                        // The name is cached per patient key. The first DuplicateTags entry is
                        // then replaced as well, with a GUID string from the "LO" branch cached
                        // under the same key, so both fields change together.
                        case "(0010,0010)":
                            value = AddDictionaryValueByVr(
                                key: checkKeys, subKey: tag.Value,
                                currentValue: originalValue, vrCode: code);

                            var duplicateTagKey = DicomTag.Parse(DuplicateTags.Keys.First());
                            if (dataset.Contains(duplicateTagKey))
                            {
                                dataset.TryGetSingleValue<string>(duplicateTagKey, out var duplicateTagValue);
                                var duplicateNewValue = AddDictionaryValueByVr(checkKeys, DuplicateTags.Keys.First(), duplicateTagValue, "LO");
                                dataset.AddOrUpdate(duplicateTagKey, duplicateNewValue);
                            }
                            break;

                        default:
                            value = AddDictionaryValueByVr(
                                key: checkKeys, subKey: tag.Value,
                                currentValue: originalValue, vrCode: code);
                            break;
                    }

                    // Every non-Z, non-X branch ends here, writing the chosen value over the
                    // original.
                    dataset.AddOrUpdate(dtag, value);
                }
                catch (Exception ex)
                {
                    // An error in one tag is logged and the loop continues, so the dataset may be
                    // partly masked.
                    _logger.LogError(ex, $"{tag.Value}/{tag.NewValue}:{ex.Message}");
                }
            }

            return dataset;
        }

        public string CheckForSensitiveTags(List<EditTagModel> editTags)
        {
            if (editTags == null || editTags.Count == 0)
                return string.Empty;

            // ToDictionary throws if two edit tags have the same tag string. An empty result means
            // no rule touches a tag from AllCheckTags.
            Dictionary<string, string> sensitiveTags = editTags.Where(n => AllCheckTags.ContainsKey(n.Value))
                .ToDictionary(t => t.Value, t => AllCheckTags[t.Value]);

            if (sensitiveTags.Count == 0)
                return string.Empty;

            return $"配置中存在以下会影响dicom分类的敏感标签，是否继续？\n" +
                   $"{string.Join("\n", sensitiveTags.Select(n => n.Key + "   " + n.Value))}";
        }

        /// <summary>
        /// 应用复制数据
        /// </summary>
        /// <param name="editTags"></param>
        /// <param name="dataset"></param>
        public void ApplyCopyData(IReadOnlyList<EditTagModel> editTags, DicomDataset dataset, DicomDataset resultDataset)
        {
            if (editTags == null)
                return;

            var editTagsClone = editTags.Select(t => t.Clone()).ToList();
            foreach (var tag in editTagsClone)
            {
                string originalValue = "";
                try
                {
                    var dtag = DicomTag.Parse(tag.Value);
                    // Tags absent from the source are skipped, so resultDataset keeps whatever it
                    // already holds for them.
                    if (!dataset.Contains(dtag))
                        continue;
                    // The whole value is copied, so a tag of several values keeps them all.
                    dataset.TryGetString(dtag, out originalValue);
                    resultDataset.AddOrUpdate(dtag, originalValue);
                }
                catch (Exception ex)
                {
                    // originalValue is still empty here if the failure came before the read.
                    _logger.LogError(ex, $"{tag.Value}/{originalValue}:{ex.Message}");
                }
            }
        }


        /// <summary>
        /// Returns the cached value for key and subKey, or generates one and stores it. The key is
        /// passed to the generator as its first argument and currentValue as its second. For SH,
        /// this means the 16 characters are drawn from currentValue followed by key. For PN, only
        /// the configured prefix and random characters are used.
        /// </summary>
        private string AddDictionaryValueByVr(string key, string subKey, string currentValue, string vrCode)
        {
            return TagDictionary.GetOrAdd(key, _ => new()).GetOrAdd(subKey,
                 _ => TagGenerateHelper.GenerateDicomValueByTag(key,
                     currentValue, vrCode));
        }

        /// <summary>
        /// 生成tagKeys
        /// </summary>
        /// <param name="dataset"></param>
        /// <returns></returns>
        private static string GenerateCheckKeys(DicomDataset dataset)
        {
            // Only values that read as a single string are joined, with no separator. For example,
            // ID "P1", name "DOE", sex "M" and age "040Y" give "P1DOEM040Y". A file with none of
            // these tags gets an empty key, so all such files share one cache entry.
            List<string> values = new List<string>();
            foreach (var key in DuplicateTags.Keys)
            {
                if (dataset.TryGetSingleValue<string>(DicomTag.Parse(key), out var value))
                {
                    values.Add(value);
                }
            }
            return string.Join("", values);
        }

        /// <summary>
        /// After clearing, the same patient receives newly generated replacements on the next
        /// masking run.
        /// </summary>
        public void ResetTagDictionary()
        {
            TagDictionary.Clear();
        }


    }
}
