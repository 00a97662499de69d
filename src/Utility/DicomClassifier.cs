/*
 * Works out a Patient/Study/Series relative folder path for each DICOM dataset, and keeps names
 * apart when different data would land on the same base name. GetDirectoryStructure builds the
 * three levels in order, each under a lock shared per Study Instance UID. Each level asks
 * CheckDictionary for a name, then records the dataset's identifying tag values against that name
 * in _allFolderTags. A later dataset reuses a folder when all its present values were seen there
 * before; otherwise it gets a numbered suffix. Dispose clears all remembered names.
 */
using FellowOakDicom;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace DicomEditor.Utility;

public class DicomClassifier : IDisposable
{
    // Concurrent collections for thread-safe operations
    private readonly ConcurrentDictionary<string, object> _studyLocks = new();
    /// <summary>
    /// Keyed by Study Instance UID, then by folder name; each set gathers every value of the
    /// AllTagAttributes tags recorded for datasets placed in that folder.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<string>>> _allFolderTags = new();
    /// <summary>
    /// Names handed out per Study Instance UID for each level; written by the Create*Folder methods
    /// and emptied by Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<string, HashSet<string>> _firstFolderDic = new();
    private readonly ConcurrentDictionary<string, HashSet<string>> _secondFolderDic = new();
    private readonly ConcurrentDictionary<string, HashSet<string>> _lastFolderDic = new();

    private static readonly Dictionary<string, string> CheckTags = new()
    {
        {"(0020,000D)", "Study Instance UID"},
        {"(0008,0018)", "SOPInstanceUID" },
        {"(0008,103E)", "Series description" },
        {"(0020,000E)", "Series Instance UID" },
        {"(0010,0020)", "Patient Id"},
        {"(0008,0080)", "Institution Name"}
    };

    /// <summary>
    /// For each level, the tags whose values decide whether a dataset belongs in an existing
    /// folder; CheckDictionary compares them and InitDictionary records them.
    /// </summary>
    public static readonly Dictionary<string, List<string>> AllTagAttributes = new()
        {
            { "Patient", ["(0010,0010)", "(0010,1010)", "(0010,0040)", "(0008,0080)", "(0008,0070)"] }, 
            { "Study", ["(0020,0010)", "(0008,0020)", "(0008,1030)", "(0008,0030)", "(0020,000D)"] }, 
            { "Series", ["(0008,103E)", "(0008,0021)", "(0008,0031)", "(0020,000E)", "(0020,0011)"] }, 
        };

    /// <summary>
    /// Throws on the first listed tag that lacks a single string value, so a caller can reject a
    /// dataset before asking for its path.
    /// </summary>
    public void CheckTagsInvalid(DicomDataset dataset)
    {
        foreach (var tag in CheckTags)
        {
            // 시리즈, 스터디 인스턴스 UID, SOP 인스턴스 UID, 패던트 ID는 무조건 있어야 시리즈 폴더에 저장할 수 있음.
            if (!dataset.TryGetSingleValue(DicomTag.Parse(tag.Key), out string _))
            {
                throw new InvalidOperationException($"{tag.Value} is missing in the DICOM dataset.");
            }
        }
    }
    public string GetDirectoryStructure(DicomDataset dataset)
    {
        dataset.TryGetSingleValue(DicomTag.StudyInstanceUID, out string studyInstanceUID);
        var firstFolder = CreatePatientFolder(dataset, studyInstanceUID);
        var secondFolder = CreateStudyFolder(dataset, studyInstanceUID);
        var lastFolder = CreateSeriesFolder(dataset, studyInstanceUID);

        return Path.Combine(firstFolder, secondFolder, lastFolder);
    }

    /// <summary>
    /// Adds the dataset's values for the level's tags to folderName's set, working on the study's
    /// stored inner dictionary when there is one; tags the dataset lacks add nothing.
    /// </summary>
    private void InitDictionary(DicomDataset dataset, string dictionaryTag, string folderName, string tagName)
    {
        ConcurrentDictionary<string, HashSet<string>> innerFolder = new();

        if (_allFolderTags.TryGetValue(dictionaryTag, out var value))
        {
            innerFolder = value;
        }

        foreach (var tag in AllTagAttributes[tagName])
        {
            if (dataset.TryGetString(DicomTag.Parse(tag), out string valueString))
            {
                AddDictionaryValues(innerFolder, folderName, valueString);
            }
        }

        // Needed when the study had no entry yet; when innerFolder is already the stored
        // dictionary, each set is unioned with itself and stays unchanged.
        MergeDictionaryValues(_allFolderTags, dictionaryTag, innerFolder);
    }

    private string CreatePatientFolder(DicomDataset dataset, string studyUid)
    {
        // One lock object per Study Instance UID, so datasets of the same study choose and record
        // names one at a time while other studies proceed.
        lock (_studyLocks.GetOrAdd(studyUid, _ => new object()))
        {
            dataset.TryGetSingleValue(DicomTag.PatientName, out string initPatientName);
            string patientName;

            if (string.IsNullOrEmpty(initPatientName))
            {
                patientName = "Anonymous";
            }
            else
            {
                patientName = initPatientName;
            }

            // Padding guarantees at least six characters for Substring; for UID "1.2.840.1234" the
            // padded text ends in "0.1234", giving "Anonymous_0.1234" when there is no patient
            // name.
            var paddedStudyUid = "000000" + studyUid;
            
            CheckDictionary(dataset, studyUid, "Patient", SanitizeFolderName(patientName + "_" + paddedStudyUid.Substring(paddedStudyUid.Length - 6)), out string currentFolder);

            InitDictionary(dataset, studyUid, currentFolder, "Patient");

            AddDictionaryValues(_firstFolderDic, studyUid, currentFolder);

            return currentFolder;
        }
    }

    private string CreateStudyFolder(DicomDataset dataset, string studyUid)
    {
        lock (_studyLocks.GetOrAdd(studyUid, _ => new object()))
        {
            dataset.TryGetSingleValue(DicomTag.StudyID, out string studyID);

            if (string.IsNullOrEmpty(studyID))
            {
                studyID = "StudyID_None";
            }

            CheckDictionary(dataset, studyUid, "Study", SanitizeFolderName(studyID), out string currentFolder);

            InitDictionary(dataset, studyUid, currentFolder, "Study");

            AddDictionaryValues(_secondFolderDic, studyUid, currentFolder);

            return currentFolder;
        }
    }

    private string CreateSeriesFolder(DicomDataset dataset, string studyUid)
    {
        lock (_studyLocks.GetOrAdd(studyUid, _ => new object()))
        {
            dataset.TryGetSingleValue(DicomTag.SeriesDescription, out string seriesDescription);

            // Unlike the other levels there is no fallback name, so an empty description makes
            // SanitizeFolderName throw.
            CheckDictionary(dataset, studyUid, "Series", SanitizeFolderName(seriesDescription), out string currentFolder);

            InitDictionary(dataset, studyUid, currentFolder, "Series");

            AddDictionaryValues(_lastFolderDic, studyUid, currentFolder);

            return currentFolder;
        }
    }

    /// <summary>
    /// Keeps folderName unless that name is already recorded for the study with values the dataset
    /// contradicts; then it reuses the first suffixed name whose values match, or makes a new one.
    /// Example: with "CT", "CT_1" and "CT_3" recorded and none matching, the highest suffix 3 gives
    /// "CT_4"; with only "CT" recorded it gives "CT_1".
    /// </summary>
    internal void CheckDictionary(DicomDataset dataset, string dictionaryTag, string attributeTag, string folderName, out string currentFolder)
    {
        currentFolder = folderName;

        lock (_allFolderTags)
        {
            if (!_allFolderTags.TryGetValue(dictionaryTag, out var folders))
            {
                return;
            }

            var attributes = AllTagAttributes[attributeTag].AsReadOnly();

            if (!folders.TryGetValue(folderName, out var valueSet))
            {
                return;
            }

            // 기본 폴더 이름이 존재하고 attribute 내부 값들이 일치하면 해당 폴더 사용
            lock (valueSet)
            {
                if (CheckAllValuesExist(dataset, attributes, valueSet))
                {
                    currentFolder = folderName;
                    return;
                }
            }

            // folderName을 포함하는 모든 폴더 이름을 찾고, 일치하는 폴더가 있으면 해당 폴더 사용
            var matchingFolders = folders.Keys
                .Where(k => k.StartsWith(folderName))
                .ToList();

            foreach (var matchingFolder in matchingFolders)
            {
                if (matchingFolder == folderName) continue;

                if (folders.TryGetValue(matchingFolder, out valueSet))
                {
                    lock (valueSet)
                    {
                        if (CheckAllValuesExist(dataset, attributes, valueSet))
                        {
                            currentFolder = matchingFolder;
                            return;
                        }
                    }
                }
            }

            // 마지막 폴더 수로 인덱스 계산 하기
            int nextIndex = 0;

            foreach (var matchingFolder in matchingFolders)
            {
                // Only keys of the form folderName + "_" + integer count toward the next index.
                if (matchingFolder.StartsWith(folderName + "_") && int.TryParse(matchingFolder.Substring(folderName.Length + 1), out int index))
                {
                    nextIndex = Math.Max(nextIndex, index + 1);
                }
            }

            // 일치하는 폴더가 없으면 새로운 폴더 이름 생성
            if (nextIndex == 0)
            {
                nextIndex = 1;
            }

            currentFolder = $"{folderName}_{nextIndex}";
        }
    }

    /// <summary>
    /// Tags absent from the dataset are skipped, so a dataset with none of them matches any folder;
    /// a present value fails only if it was never recorded for that folder.
    /// </summary>
    private bool CheckAllValuesExist(DicomDataset dataset, ReadOnlyCollection<string> attributes, HashSet<string> valueSet)
    {
        foreach (var attribute in attributes)
        {
            if (dataset.TryGetString(DicomTag.Parse(attribute), out string value) && !valueSet.Contains(value))
            {
                return false;
            }
        }
        return true;
    }

    private void MergeDictionaryValues(
        ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<string>>> dictionary,
        string key,
        ConcurrentDictionary<string, HashSet<string>> value)
    {
        // Adds the new inner dictionary when the study has none; otherwise each folder's set is
        // unioned into the stored one under that set's lock.
        dictionary.AddOrUpdate(
            key,
            value,
            (_, existingSet) =>
            {
                foreach (var kvp in value)
                {
                    existingSet.AddOrUpdate(
                        kvp.Key,
                        kvp.Value,
                        (_, existingValues) =>
                        {
                            lock (existingValues)
                            {
                                existingValues.UnionWith(kvp.Value);
                                return existingValues;
                            }
                        });
                }
                return existingSet;
            });
    }

    private void AddDictionaryValues(
        ConcurrentDictionary<string, HashSet<string>> dictionary,
        string key,
        string value)
    {
        // HashSet is not thread-safe, so a stored set is changed only inside a lock on itself, the
        // same lock CheckDictionary takes while reading it.
        var newSet = new HashSet<string> { value };
        dictionary.AddOrUpdate(
            key,
            newSet,
            (_, existingSet) =>
            {
                lock (existingSet)
                {
                    existingSet.Add(value);
                }
                return existingSet;
            });
    }

    private string SanitizeFolderName(string inputFolderName)
    {
        // Removes characters Windows rejects in file names and the trailing dots and spaces it
        // drops, so a name of dots alone such as ".." is empty and cannot climb out of the output
        // folder; control characters pass through.
        string invalidChars = @"[<>:""/\\|?*]";
        string replacement = "";

        string sanitized = Regex.Replace(inputFolderName, invalidChars, replacement).TrimEnd('.', ' ');

        // An input made only of removed characters, dots or spaces ends here and aborts
        // GetDirectoryStructure for that dataset.
        if (string.IsNullOrEmpty(sanitized))
        {
            throw new ArgumentException("The folder name is invalid after sanitization.");
        }

        return sanitized;
    }

    public void Dispose()
    {
        _allFolderTags.Clear();
        _firstFolderDic.Clear();
        _secondFolderDic.Clear();
        _lastFolderDic.Clear();
        _studyLocks.Clear();
    }
}
