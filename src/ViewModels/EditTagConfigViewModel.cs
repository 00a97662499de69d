/*
 * Edits a set of DICOM tag changes and either saves them as a named configuration or, in
 * patient-name mask mode, stores the first tag's new value as the application's patient name
 * prefix. Tags enter the EditTags grid through the "patch" action callback and leave it through
 * the delete command. DoSave validates the name and each tag value against the tag's first
 * dictionary VR, builds an EditTagConfigJson, persists it, broadcasts it under "config" and sets
 * DialogResult to true. Any failure shows a warning and is logged, and DialogResult stays
 * unchanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DicomEditor.Models.Data;
using DicomEditor.Utility;
using DicomEditor.ViewModels.Dialogs;
using DicomEditor.Views.Utility;
using FellowOakDicom;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace DicomEditor.ViewModels
{
    public class EditTagConfigViewModel : ObservableObject
    {
        public EditTagConfigViewModel(ILogger logger, IWarningSystem warningSystem)
        {
            _logger = logger;
            _warningSystem = warningSystem;

            this.SaveCommand = new RelayCommand(DoSave);
            // Opens the tag selection dialog with a fresh view model and reads nothing back from
            // it here; selected tags arrive through the "patch" callback instead.
            this.AddCommand = new RelayCommand(() =>
            {
                var viewModel = new DicomTagDictionaryPatchSelectViewModel();
                WindowProvider.ShowDialog("DicomTagDictionaryPatchSelect", viewModel);
            });


            DeleteItemCommand = new RelayCommand<object>(DoDeleteDataGridItem);
            OperationTypeList = ConfigUtil.OperationTypeList;

            // The "patch" key is cleared before this instance's callback is registered under it.
            ActionManager.Unregister("patch");
            ActionManager.Register<object>(DoPatchSelectedCallBack, "patch");
        }

        private readonly ILogger _logger;
        private readonly IWarningSystem _warningSystem;

        /// <summary>
        /// Set to true only at the end of a successful DoSave; every warning or failure path leaves
        /// it untouched.
        /// </summary>
        private bool? _dialogResult;
        public bool? DialogResult
        {
            get { return _dialogResult; }
            set { SetProperty(ref _dialogResult, value); }
        }
        public ObservableCollection<EditTagDictionary> EditTags { get; set; } = new ObservableCollection<EditTagDictionary>();

        private string _configName;
        private string _configNo;

        public string ConfigName
        {
            get { return _configName; }
            set { SetProperty(ref _configName, value); }
        }
        public string ConfigNo
        {
            get { return _configNo; }
            set { SetProperty(ref _configNo, value); }
        }
        /// <summary>
        /// When true and ConfigNo is neither empty nor "1", DoSave starts from the stored config
        /// with that number, and SaveConfigInfo receives 1 instead of 0.
        /// </summary>
        public bool IsEdit { set; get; }
        /// <summary>
        /// Switches DoSave to validate PN-typed tags as short non-Chinese names and to write the
        /// result to Settings instead of the config store; it also makes empty new values go
        /// through validation.
        /// </summary>
        public bool IsPatientNameMask { set; get; }
        public List<ComboDataModel> OperationTypeList { set; get; }
        public ICommand SaveCommand { private set; get; }
        public ICommand AddCommand { private set; get; }
        public ICommand DeleteItemCommand { private set; get; }

        private void DoSave()
        {
            try
            {
                // The name check runs before the tag check, so an empty dialog reports the missing
                // name first.
                if (string.IsNullOrEmpty(this.ConfigName))
                {
                    _warningSystem.ShowDialog(WarningWindowKind.Warning, false, "配置名称不能为空!");
                    return;
                }

                EditTagConfigJson config = new EditTagConfigJson();
                // Loading the stored config keeps its other fields; only the name, number and tag
                // list are overwritten below.
                if (IsEdit && !string.IsNullOrEmpty(ConfigNo) && ConfigNo != "1")
                {
                    config = ConfigUtil.GetConfigInfoByNo(ConfigNo);
                }
                // ConfigName is already known to be non-empty here, so this always runs and stores
                // the trimmed name.
                if (!string.IsNullOrEmpty(this.ConfigName)) config.ConfigName = this.ConfigName.Trim();
                if (!string.IsNullOrEmpty(this.ConfigNo)) config.ConfigNo = this.ConfigNo.Trim();

                if (!this.EditTags.Any())
                {
                    _warningSystem.ShowDialog(WarningWindowKind.Warning, false, "请配置标签!");
                    return;
                }

                // The tag list is rebuilt from scratch in grid order, so deleted rows vanish from
                // the saved config.
                config.TagsConfig = new List<EditTagModel>();
                foreach (var item in this.EditTags)
                {
                    // Outside mask mode, a row with no new value is saved without validation; e.g.
                    // a tag left blank is stored with NewValue null or "".
                    if (string.IsNullOrEmpty(item.NewValue) && !IsPatientNameMask)
                    {
                        config.TagsConfig.Add(new EditTagModel
                        {
                            ActionCode = item.ActionCode.Value,
                            Description = item.Description,
                            NewValue = item.NewValue,
                            Value = item.Value
                        });
                        continue;
                    }
                    try
                    {
                        // Validate tag value
                        DicomVR vr = DicomTag.Parse(item.Value).DictionaryEntry.ValueRepresentations[0];

                        if (IsPatientNameMask && vr.Code.Equals("PN") && item.NewValue != null)
                        {
                            ValidatePatientName(item.NewValue);
                        }

                        vr.ValidateString(item.NewValue);
                    }
                    catch (Exception ex)
                    {
                        // The wrapped message names the failing tag, and the general catch shows
                        // it to the user and logs it.
                        throw new Exception($"处理标签 {item.Value} 时出错: {ex.Message}", ex);
                    }

                    config.TagsConfig.Add(new EditTagModel
                    {
                        ActionCode = item.ActionCode.Value,
                        Description = item.Description,
                        NewValue = item.NewValue,
                        Value = item.Value
                    });
                }
                // Both branches fall through to the "config" broadcast and DialogResult, so
                // listeners are notified in mask mode too.
                if (IsPatientNameMask == false)
                {
                    ConfigUtil.SaveConfigInfo(config, IsEdit ? 1 : 0);
                }
                else
                {
                    // Index 0 always exists because an empty EditTags returned earlier; entries
                    // after the first are validated but not stored here.
                    Properties.Settings.Default.PatientNamePrefix = config.TagsConfig[0].NewValue;
                    Properties.Settings.Default.Save();
                }

                ActionManager.Invoke("config", config);

                this.DialogResult = true;
            }
            catch (DicomValidationException ex)
            {
                _warningSystem.ShowDialog(WarningWindowKind.Warning, false, ex.Message);
                _logger.LogError(ex, ex.Message);
            }
            catch (Exception ex)
            {
                _warningSystem.ShowDialog(WarningWindowKind.Warning, false, ex.Message);
                _logger.LogError(ex, ex.Message);
            }

        }

        private void ValidatePatientName(string name)
        {
            // Accepts 1 to 12 characters; e.g. "ZHANG" (5) passes, a 13-character name fails.
            if (name.Length > 12 || name.Length <= 0)
            {
                throw new Exception("请输入12个以内的字符");
            }

            // Rejects any character in the range U+4E00 to U+9FA5; e.g. "李" fails, while letters,
            // digits and punctuation pass this check.
            Regex regex = new Regex("[一-龥]");
            if (regex.IsMatch(name))
            {
                throw new Exception("请输入字母或者数字");
            }
        }
        private void DoDeleteDataGridItem(object arg)
        {
            if (arg is EditTagDictionary item)
            {
                this.EditTags.Remove(item);
            }
        }

        private void DoPatchSelectedCallBack(object arg)
        {
            if (arg is List<TagDictionary> items)
            {
                foreach (var item in items)
                {
                    // Matches by tag value, so a tag already in the grid keeps its action and new
                    // value; a duplicate inside the same list is skipped because the first copy
                    // was added just before.
                    var oldItem = this.EditTags.FirstOrDefault(n => n.Value.Equals(item.Value));
                    if (oldItem == null)
                    {
                        // New rows start with the first operation type as their action.
                        this.EditTags.Add(new EditTagDictionary(this.OperationTypeList[0])
                        {
                            Value = item.Value,
                            Description = item.Description,
                        });
                    }
                }
            }
        }
    }
}
