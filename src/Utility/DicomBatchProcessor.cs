/*
 * Imports a folder into a patient/study/series/instance hierarchy that is streamed to the caller
 * while files are still being parsed. It also loads per-file image info and a flat tag listing for
 * display. It exports the imported DICOM files with tag edits applied, or copies tags from one
 * sample file onto every DICOM file of another folder. The import fills the path bag, the
 * non-DICOM list and the import URI that export later reads, so a full import must finish before
 * ProcessOutputFileAsync. Per-file failures go to ErrorOccurred and the loops carry on.
 */
using DicomEditor.Models;
using DicomEditor.Models.Data;
using DicomEditor.Properties;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.Codec;
using FellowOakDicom.IO.Reader;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace DicomEditor.Utility
{
    /// <summary>
    /// Dispose only clears the caches and path collections. The class holds no handles of its own.
    /// </summary>
    public class DicomBatchProcessor : IDisposable
    {

        /// <summary>
        /// Static, so file copies are serialized across every instance in the process, not only
        /// within this one.
        /// </summary>
        private static readonly object FileLock = new object();

     
        /// <summary>
        /// Static and not reset by Clear, so renamed output files keep numbering upward across
        /// exports and across instances.
        /// </summary>
        private static  long _globalFileCounter; // 全局文件计数器，用于生成唯一的文件名


        /// <summary>
        /// Files found at import that either lack a valid DICOM header or have no usable pixel
        /// data. If the setting allows, export copies them unchanged.
        /// </summary>
        private readonly ConcurrentBag<NonDicomFileModel> _unDicomFiles = new ConcurrentBag<NonDicomFileModel>();
        /// <summary>
        /// Cache of loaded image info and tag lists, keyed by file path. It is filled by
        /// GetImageInfoByPathAsync and emptied by Clear.
        /// </summary>
        private readonly ConcurrentDictionary<string, DicomImageAndItemsInfo> _dicomImageInfo = new ConcurrentDictionary<string, DicomImageAndItemsInfo>();
        
        /// <summary>
        /// Not readonly because the end of an import replaces it with the hierarchy builder's bag.
        /// Export iterates this bag.
        /// </summary>
        private ConcurrentBag<string> _dicomPathBag = new ConcurrentBag<string>();

        // The imported folder, so an export without renaming or grouping keeps each file's folder.
        private Uri? _importUri;


        // 事件：进度变更（与图片处理逻辑解耦）
        public event Action<string>? ProgressUpdated;
        /// <summary>
        /// Arguments are (processed, total) file counts for the current import.
        /// </summary>
        public event Action<int, int>? FilesProcessed;
        /// <summary>
        /// Carries per-file failures. The surrounding loops swallow the exception after raising
        /// this and continue with the next file.
        /// </summary>
        public event Action<string>? ErrorOccurred;


        // 常量定义
        private readonly int _maxDegreeOfParallelism = Math.Max(1, Math.Min(Environment.ProcessorCount, 4));

        /// <summary>
        /// Walks the directory twice: once to count files for progress, then again to feed paths
        /// through a bounded channel to ProcessorCount/2 workers (at least one). Workers add DICOM
        /// files to a shared hierarchy builder, whose nodes are yielded as they become available.
        /// Only the Token of the passed source is used.
        /// </summary>
        public async IAsyncEnumerable<RootNode> ProcessFilesStreamingAsync(string directoryPath, CancellationTokenSource cancellationToken)
        {
            var hierarchy = new ConcurrentHierarchyBuilder();
            long totalFiles = 0;
            long processedFiles = 0;
            // Base for computing each non-DICOM file's relative folder, and kept for export.
            var uri = new Uri(directoryPath);

            // 统计文件总数
            await foreach (var _ in Directory.EnumerateFiles(
                               directoryPath, "*", SearchOption.AllDirectories).AsAsyncEnumerable().WithCancellation(cancellationToken.Token))
            {
                // Full counting pass so progress has a denominator. The second walk below may
                // differ if files change in between.
                totalFiles++;
            }

            // For an empty folder, nothing is yielded and the previous import's path bag and URI
            // stay untouched.
            if (totalFiles == 0)
            {
                ErrorOccurred?.Invoke("没有可导入的DICOM文件");
                yield break;
            }

            // 使用 Channel 作为缓冲区（避免内存堆积）
            var fileChannel = Channel.CreateBounded<string>(new BoundedChannelOptions(1000)
            {
                FullMode = BoundedChannelFullMode.Wait
            });

            // ---------------------------
            // 1️⃣ 文件枚举任务（非阻塞 IO）
            // ---------------------------
            async Task EnumerateFiles()
            {
                // The finally completes the writer even on cancellation or an enumeration
                // exception. Without it, the workers' ReadAllAsync would wait forever and the node
                // stream would never end.
                try
                {
                    await foreach (var file in Directory.EnumerateFiles(
                                directoryPath ,"*", SearchOption.AllDirectories).AsAsyncEnumerable().WithCancellation(cancellationToken.Token))
                    {
                        // Waits while 1000 paths are buffered, so enumeration cannot run far ahead
                        // of parsing.
                        await fileChannel.Writer.WriteAsync(file, cancellationToken.Token);

                    }
                }
                finally
                {
                    // ✅ 确保无论何种情况都能退出
                    fileChannel.Writer.Complete();
                }
            }

            // ---------------------------
            // 2️⃣ 文件处理任务（并发执行）
            // ---------------------------
            async Task ProcessFiles()
            {
                // All workers read the same channel, and each path is delivered to exactly one of
                // them.
                await foreach (var filePath in fileChannel.Reader.ReadAllAsync(cancellationToken.Token))
                {
                    try
                    {
                        // Null means no valid header or no readable pixel data; such files go to
                        // the non-DICOM list instead of the tree.
                        var dicomFile = await GetDicomFile(filePath);
                        if (dicomFile is null)
                        {
                            _unDicomFiles.Add(GetNonDicomFileModel(filePath, uri));
                            continue;
                        }

                        // Patient, study and series keys, the SOP instance UID and the instance
                        // number (default "1") place the file in the hierarchy.
                        var dicomData = dicomFile.Dataset;

                        // 层级插入（限制层级层数为 4）
                        hierarchy.AddFile(
                            GetTagValueTuple("Patient", dicomData),
                            GetTagValueTuple("Study", dicomData),
                            GetTagValueTuple("Series", dicomData),
                            dicomData.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, ""),
                            dicomData.GetSingleValueOrDefault(DicomTag.InstanceNumber, "1"),
                            filePath
                        );

                        // 更新进度
                        var current = Interlocked.Increment(ref processedFiles);
                        // Example: the 37th of 200 files reports 18.5%. Files that throw skip this
                        // increment.
                        UpdateProgress((int)current, (int)Interlocked.Read(ref totalFiles));
                    }
                    catch (Exception ex)
                    {
                        // Only this file is skipped; the worker keeps reading the channel.
                        ErrorOccurred?.Invoke($"Error processing {Path.GetFileName(filePath)}: {ex.Message}");
                    }
                }
            }

            // ---------------------------
            // 3️⃣ 启动枚举 + 并发处理任务
            // ---------------------------
            var enumerateTask = Task.Run(EnumerateFiles, cancellationToken.Token);
            // Worker count examples: 8 logical processors give 4 workers, 1 gives 1.
            var processTasks = new List<Task>();

            for (int i = 0; i < Math.Max(1, Environment.ProcessorCount / 2); i++)
                processTasks.Add(Task.Run(ProcessFiles, cancellationToken.Token));

            // ---------------------------
            // 4️⃣ 收尾与错误防护
            // ---------------------------
            _ = Task.WhenAll(processTasks)
                    .ContinueWith(
                        _ => hierarchy.CompleteBuilding(),
                        cancellationToken.Token
                    );



            {
                // Nodes arrive while workers still run. The stream ends once CompleteBuilding is
                // called, which happens in the continuation after every worker task has finished.
                await foreach (var result in hierarchy.GetNodesStreamAsync(cancellationToken.Token))
                {
                    yield return result;
                }
            } 

            // Awaited after streaming so an enumeration exception surfaces to the caller. By this
            // point the writer has already been completed.
            await enumerateTask;
            // Reached only if the caller enumerates the stream to its end. Stopping early leaves
            // the previous import's bag and URI in place for export.
            _dicomPathBag = hierarchy.GetPathBag();
            _importUri = uri;
        }

        /// <summary>
        /// A cache hit returns without checking that the file still exists. On a race, GetOrAdd
        /// keeps the first stored value, but each caller returns the result it built itself.
        /// </summary>
        public async Task<DicomImageAndItemsInfo> GetImageInfoByPathAsync(RootNode instance)
        {
            if (_dicomImageInfo.TryGetValue(instance.FilePath, out var info))
            {
                return info;
            }

            if(!File.Exists(instance.FilePath))
            {
                throw new IOException("数据源缺失，请检查数据存放目录后重新上传");
            }

            // UTF-8 is passed as the fallback encoding for text values.
            var currentFile = await DicomFile.OpenAsync(instance.FilePath, Encoding.UTF8);
            var imageInfo = await GetImgInfoModel(currentFile, instance);
            var dicomItems = await LoadDicomDataFlat(currentFile);
            var result = new DicomImageAndItemsInfo(imageInfo,dicomItems);
            _dicomImageInfo.GetOrAdd(instance.FilePath, result);
            return result;
        }


        public async Task ProcessOutputFileAsync(EditTagConfigJson? currentConfig, bool isShowConfigButtons, string directoryPath, CancellationTokenSource cancellationToken)
        {
            // Throws when no import has completed, or after Clear.
            if (_dicomPathBag.Count <= 0)
                throw new Exception("没有导入可处理的dicom文件夹");

           
            int errorCount = 0;

         
            var classifier = new DicomClassifier();
            var tagActionHelper = new TagActionHelper();
            try
            {

                // 缓存配置值
                var rootPath = Path.Combine(directoryPath, $"{currentConfig?.ConfigName}_{DateTime.Now:MMddHHmm}");
                bool isDefaultConfig = ConfigUtil.IsDefaultConfig(currentConfig?.ConfigNo);
                // Settings are read once before the parallel loop so every file sees the same
                // values.
                var useCharacterSet = Settings.Default.CharacterSet;
                var renameFiles = Settings.Default.DicomFileIsReName;
                var groupBySeries = Settings.Default.CopyGroupBySeriesAndStudy;
                var copyNonDicomFiles = Settings.Default.CopyNonDicomFiles;

                // 并行处理文件
                await Parallel.ForEachAsync(_dicomPathBag, new ParallelOptions
                {
                    MaxDegreeOfParallelism = _maxDegreeOfParallelism,
                    CancellationToken = cancellationToken.Token
                }, async (item, _) =>
                {
                    // A failing file is reported and skipped; the other files continue.
                    try
                    {
                        await ProcessSingleFile(item, currentConfig, isShowConfigButtons, isDefaultConfig, useCharacterSet, renameFiles, groupBySeries, rootPath, classifier,tagActionHelper);
                    }
                    catch (Exception ex)
                    {
                        Interlocked.Increment(ref errorCount);
                        ErrorOccurred?.Invoke($"Error output file: {item}{ex.Message}");
                    }
                });
                // Non-DICOM files are copied only after all DICOM files, one at a time on a pool
                // thread. The true flag places them under a "NoneDicomFiles" folder.
                if (copyNonDicomFiles)
                {
                    await Task.Run(() =>
                    {
                        foreach (var tempNonDicomFile in _unDicomFiles)
                        {
                            ProcessNonDicomFile(tempNonDicomFile, rootPath, directoryPath, copyNonDicomFiles);
                        }
                    });
                }

            }
            finally
            {
                // Runs even when the loop throws, for example on cancellation, so the shared
                // classifier and helper are reset for the next export.
                classifier.Dispose(); // 释放资源
                tagActionHelper.ResetTagDictionary();
            }
        }

        /// <summary>
        /// Opens one imported file, marks invalid tags, applies masking or tag edits, and saves it
        /// to a path chosen by the grouping and renaming settings. The classifier and helper
        /// instances are shared by all parallel calls.
        /// </summary>
        private async Task ProcessSingleFile(string item, EditTagConfigJson? currentConfig, bool isShowConfigButtons,
            bool isDefaultConfig, bool useCharacterSet, bool renameFiles, bool groupBySeries, string rootPath,
            DicomClassifier classifier,TagActionHelper tagActionHelper)
        {
            // 使用异步IO提升性能
            var file = await DicomFile.OpenAsync(item);


            // 一次性获取数据集
            var dataset = file.Dataset;

            // 标记无效tag
            classifier.CheckTagsInvalid(dataset);

            // 统一处理配置修改
            if (isDefaultConfig)
            {
                // The default config always masks. Any other config is applied only when its
                // TagsConfig is non-null and the config buttons are shown; otherwise the file is
                // saved with only the invalid-tag marking and character set change.
                tagActionHelper.ApplyDataMasking(currentConfig?.TagsConfig, dataset);
            }
            else if (currentConfig?.TagsConfig != null & isShowConfigButtons)
            {
                tagActionHelper.ApplyTagConfigurations(currentConfig.TagsConfig, dataset);
            }

            // 计算输出路径; files keeping their names keep their imported folder, so same-named
            // files of different folders do not overwrite each other.
            string resultPath = groupBySeries
                ? Path.Combine(rootPath, "DicomFiles", classifier.GetDirectoryStructure(dataset))
                : renameFiles ? rootPath : Path.Combine(rootPath, GetNonDicomFileModel(item, _importUri!).FileRelativeFolder);

            // 确保目录存在
            Directory.CreateDirectory(resultPath);

            // "ISO_IR 192" is the DICOM term for UTF-8, so the saved file declares a UTF-8
            // character set.
            if (useCharacterSet)
            {
                dataset.AddOrUpdate(DicomTag.SpecificCharacterSet, "ISO_IR 192");
            }

            // 确定新文件名
            string fileName = renameFiles
                ? $"{Interlocked.Increment(ref _globalFileCounter):D6}{Path.GetExtension(item)}"
                : Path.GetFileName(item);
            // Grouping wins over renaming. Example: counter 41 with source "x.dcm" gives
            // "000042.dcm" directly under rootPath; with neither setting, the file keeps its name
            // under its relative folder. A source with no extension gets none.
            string outputPath = Path.Combine(resultPath, fileName);

            // 异步保存文件
            await file.SaveAsync(outputPath);
        }

        /// <summary>
        /// rootPath is already rooted, so Path.Combine discards directoryPath and the empty
        /// segment. The result is rootPath, then optionally NoneDicomFiles, then the relative
        /// folder.
        /// </summary>
        private void ProcessNonDicomFile(NonDicomFileModel tempNonDicomFile, string rootPath, string directoryPath, bool addRootFolder = true)
        {
            string tempPath = Path.Combine(directoryPath,  rootPath, addRootFolder ? "NoneDicomFiles" : "", tempNonDicomFile.FileRelativeFolder);
            Directory.CreateDirectory(tempPath);

            // 文件复制
            SafeFileCopy(tempNonDicomFile.FileFullPath, Path.Combine(tempPath, tempNonDicomFile.FileName));
        }

        /// <summary>
        /// Overwrites an existing destination. Only IOException is caught and reported; other
        /// exceptions, such as UnauthorizedAccessException, propagate to the caller's loop.
        /// </summary>
        private void SafeFileCopy(string sourcePath, string destPath)
        {
            lock (FileLock) // 确保 FileLock 是静态或实例级别的锁
            {
                try
                {
                    File.Copy(sourcePath, destPath, true);
                }
                catch (IOException ex)
                {
                    ErrorOccurred?.Invoke($"file copy: {sourcePath}-{destPath}-{ex}");
                }
            }
        }


        /// <summary>
        /// Builds a one-file hierarchy for a single path and returns its root. Null is returned
        /// when the file has no valid header or no image data.
        /// </summary>
        public async Task<RootNode?> ProcessImportCopySourceFile(string filePath)
        {
            // 批量插入数据
            var dicomFileData = await GetDicomFile(filePath);
            if (dicomFileData is null)  return null;

            var hierarchy = new ConcurrentHierarchyBuilder();
            var dicomData = dicomFileData.Dataset;
            hierarchy.AddFile(
                GetTagValueTuple("Patient", dicomData),
                GetTagValueTuple("Study", dicomData),
                GetTagValueTuple("Series", dicomData),

                dicomData.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, ""),
                dicomData.GetSingleValueOrDefault(DicomTag.InstanceNumber, "1"),
                filePath
            );
            return hierarchy.CompleteSingeBuilding();
        }

        /// <summary>
        /// 复制样本图片的tag到输出的输出图片
        /// </summary>
        /// <param name="sourcePath">导入文件的结果 目的是粘贴复制源DICOM数据</param>
        /// <param name="outputPath">输出地址的结果 目的是粘贴复制</param>
        /// <returns></returns>
        public async Task ProcessCopyOutputFileAsync(EditTagConfigJson? currentConfig, string sourcePath, string outputPath, CancellationTokenSource cancellationToken)
        {
            // 检查 source
            if (!File.Exists(sourcePath) || !DicomFile.HasValidHeader(sourcePath))
            {
                // The source must exist and carry a valid DICOM header; pixel data is not required
                // here.
                throw new Exception("请选择有效DICOM文件数据源");
            }

            // 检查output
            var allFiles = Directory.EnumerateFiles(outputPath, "*", SearchOption.AllDirectories);
            // Taking the full list first means files written under rootPath, which lies inside
            // outputPath, are not picked up again during this run.
            string[] copyDicomFiles = allFiles.AsParallel().ToArray();
            if (copyDicomFiles.Length == 0)
            {
                throw new Exception("没有输出源所在文件夹");
            }
            int errorCount = 0;
            
            // Relative folders are computed against the output folder, so copies mirror its layout
            // under rootPath.
            var outputUri = new Uri(outputPath);
            var tagActionHelper = new TagActionHelper();
            var rootPath = Path.Combine(outputPath, $"{currentConfig?.ConfigName}_{DateTime.Now:MMddHHmm}");
            // 样本文件加载
            DicomFile file = await DicomFile.OpenAsync(sourcePath);
            DicomDataset sourceDataSet = file.Dataset;


            // 并行处理文件
            await Parallel.ForEachAsync(copyDicomFiles, new ParallelOptions
            {
                MaxDegreeOfParallelism = _maxDegreeOfParallelism,
                CancellationToken = cancellationToken.Token
            }, async (outputItem, _) =>
            {
                try
                {
                    var item = GetNonDicomFileModel(outputItem, outputUri);
                    // Unlike import, a valid header alone qualifies the file, even without pixel
                    // data. Files without a header are copied unchanged into their relative folder
                    // with no NoneDicomFiles level.
                    if (!DicomFile.HasValidHeader(outputItem))
                    {
                        ProcessNonDicomFile(item, rootPath, outputPath, false);
                        return;
                    }
                    await ProcessSingleCopyOutputFile(sourceDataSet,item, rootPath,currentConfig,tagActionHelper);
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref errorCount);
                    ErrorOccurred?.Invoke($"Error output copy file {outputItem}:{ex.Message}");
                }
            });
        }

        /// <summary>
        /// resultPath receives the timestamped root; tags from the sample dataset are applied per
        /// the config, then the file is saved under its relative folder.
        /// </summary>
        private async Task ProcessSingleCopyOutputFile(DicomDataset sourceDataSet, NonDicomFileModel resultItem, string resultPath, EditTagConfigJson? currentConfig, TagActionHelper tagActionHelper)
        {
            var file = await DicomFile.OpenAsync(resultItem.FileFullPath);
            DicomDataset resultDataSet = file.Dataset;

       

            // 统一处理配置修改
            tagActionHelper.ApplyCopyData(currentConfig?.TagsConfig, sourceDataSet, resultDataSet);
            string outputFileFullPath = Path.Combine(resultPath, resultItem.FileRelativeFolder);

            // 确保目录存在
            Directory.CreateDirectory(outputFileFullPath);
            await file.SaveAsync(Path.Combine(outputFileFullPath, resultItem.FileName));

        }



        /// <summary>
        /// Meta information rows come first, then dataset rows, and both start at level 0. A null
        /// file yields an empty list.
        /// </summary>
        public async Task<List<DicomItemsModel>> LoadDicomDataFlat(DicomFile? currentFile)
        {
            // 添加等待选择数据状态检查
            var dicomItems = new List<DicomItemsModel>();
            if (currentFile is null)
                return dicomItems;
            await Task.Run(() =>
            {
                // 处理文件元信息和主数据集
                dicomItems.AddRange(ProcessDataset(currentFile.FileMetaInfo, 0));
                dicomItems.AddRange(ProcessDataset(currentFile.Dataset, 0));

            });
            return dicomItems;
        }

        /// <summary>
        /// A null file yields a model with only its defaults set. Missing tags fall back to the
        /// literal defaults below.
        /// </summary>
        public async Task<DicomImageInfoModel> GetImgInfoModel(DicomFile? currentFile, RootNode instance)
        {
            DicomImageInfoModel imageInfo = new DicomImageInfoModel();
            if (currentFile is null)
                return imageInfo;

            await Task.Run(() =>
            {
                // 处理主数据集Dataset
                var dataset = currentFile.Dataset;
                // Built from the whole dataset for rendering.
                imageInfo.Image = new DicomImage(dataset);
                imageInfo.PatientName = dataset.GetSingleValueOrDefault(DicomTag.PatientName, "UnName");
                imageInfo.PatientId = dataset.GetSingleValueOrDefault(DicomTag.PatientID, "UnPatientID");
                imageInfo.PatientSex = dataset.GetSingleValueOrDefault(DicomTag.PatientSex, "O");
                imageInfo.PatientBirthDate = dataset.GetSingleValueOrDefault(DicomTag.PatientBirthDate, "UnKnown");
                imageInfo.StudyDesc = dataset.GetSingleValueOrDefault(DicomTag.StudyDescription, "Study_None");
                imageInfo.SeriesDesc = dataset.GetSingleValueOrDefault(DicomTag.SeriesDescription, "UnKnown");
                imageInfo.ManufacturerModelName = dataset.GetSingleValueOrDefault(DicomTag.ManufacturerModelName, "UnKnown");
                imageInfo.SeriesNum = dataset.GetSingleValueOrDefault(DicomTag.SeriesNumber, "0");
                imageInfo.Rotation = dataset.GetSingleValueOrDefault(DicomTag.ImageRotation, 0);
                imageInfo.HorizontalFlip = dataset.GetSingleValueOrDefault(DicomTag.ImageHorizontalFlip, "N");
                imageInfo.InstitutionName = dataset.GetSingleValueOrDefault(DicomTag.InstitutionName, "UnKnown");

                // 判断数据集是否为单帧
                var pixelData = DicomPixelData.Create(dataset);
                imageInfo.TotalFrame = pixelData.NumberOfFrames;
                // For a one-frame file, TotalFrame and SingeFrame come from the tree node instead
                // of the pixel data. Multi-frame files keep the pixel data count, and IsSingeFrame
                // stays at its default.
                if (imageInfo.TotalFrame == 1)
                {

                    imageInfo.IsSingeFrame = true;
                    imageInfo.TotalFrame = instance.TotalFrame;
                    imageInfo.SingeFrame = instance.CurrentFrame;
                }

            });

            return imageInfo;
        }

        /// <summary>
        /// A header check first avoids fully opening files that are not DICOM at all.
        /// </summary>
        private async Task<DicomFile?> GetDicomFile(string filePath)
        {
            if (!DicomFile.HasValidHeader(filePath))
            {
                return null;
            }

            var dicomFile = await DicomFile.OpenAsync(filePath);
            return HasImageData(dicomFile) ? dicomFile : null;
        }

        /// <summary>
        /// A file counts as an image only if PixelData is present, the frame count is positive, and
        /// BitsAllocated and BitsStored are positive. Any exception while reading pixel data yields
        /// false.
        /// </summary>
        private bool HasImageData(DicomFile dicomFile)
        {
            try
            {
                // 检查是否有PixelData标签
                if (!dicomFile.Dataset.Contains(DicomTag.PixelData))
                    return false;

                // 尝试验证PixelData的有效性
                var pixelData = DicomPixelData.Create(dicomFile.Dataset, recreate: false);

                // 检查帧数和图像尺寸
                int numberOfFrames = pixelData.NumberOfFrames;
                if (numberOfFrames == 1)
                {
                    return (pixelData != null && pixelData.BitsAllocated > 0 && pixelData.BitsStored > 0);
                }
                
                return numberOfFrames > 0 && (pixelData != null && pixelData.BitsAllocated > 0 && pixelData.BitsStored > 0);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// MakeRelativeUri resolves against the base's parent when the base lacks a trailing
        /// separator. Example: base C:\in and file C:\in\a\x.dcm give "in/a/x.dcm", so the folder
        /// is "in/a"; with base C:\in\ it is "a". Escapes such as %20 are turned back into
        /// characters, and the folder uses forward slashes.
        /// </summary>
        private NonDicomFileModel GetNonDicomFileModel(string fullPath, Uri uri)
        {
            var fileUri = new Uri(fullPath);
            var relativePath = Uri.UnescapeDataString(uri.MakeRelativeUri(fileUri).ToString());

            // 正确的路径解析方式
            var lastSlashIndex = relativePath.LastIndexOf('/');
            string fileName = Path.GetFileName(fullPath);
            string relativeFolder = lastSlashIndex >= 0 ? relativePath.Substring(0, lastSlashIndex) : "";
            return new NonDicomFileModel(fileName, relativeFolder, fullPath);
        }

        /// <summary>
        /// 更新导入进度
        /// </summary>
        /// <param name="processed"></param>
        /// <param name="total"></param>
        private void UpdateProgress(int processed, int total)
        {
            // 进度已经改为百分比进度
            double pgb = processed / (double)total * 100;
            // One decimal place, for example "18.5%".
            ProgressUpdated?.Invoke($"{pgb:0.0}%");
            FilesProcessed?.Invoke(processed, total);
        }



        /// <summary>
        /// 获取对应key值的 5个tag的值
        /// </summary>
        /// <param name="tagKey"></param>
        /// <param name="dataset"></param>
        /// <returns></returns>
        private (string PatientNo, string datasetInstanceUid, string studyInstanceUid, string seriesInstanceUid, string datasetSeriesNumber) GetTagValueTuple(string tagKey, DicomDataset dataset)
        {
            // Linear lookup of the key in DicomClassifier.AllTagAttributes. The first five tag
            // strings of the entry are parsed, and missing tags become "". An unknown key yields
            // five empty strings.
            foreach (var kv in DicomClassifier.AllTagAttributes)
            {
                if (kv.Key == tagKey)
                {
                    return (
                        dataset.GetSingleValueOrDefault(DicomTag.Parse(kv.Value[0]), ""),
                        dataset.GetSingleValueOrDefault(DicomTag.Parse(kv.Value[1]), ""),
                        dataset.GetSingleValueOrDefault(DicomTag.Parse(kv.Value[2]), ""),
                        dataset.GetSingleValueOrDefault(DicomTag.Parse(kv.Value[3]), ""),
                        dataset.GetSingleValueOrDefault(DicomTag.Parse(kv.Value[4]), ""));
                }
            }
            // 默认为空
            return ("", "", "", "", "");
        }

        /// <summary>
        /// Recursive flattening: each element sits at level, each sequence item gets a header row
        /// at level+1, and the item's contents sit at level+2. Example: a sequence at 0 with two
        /// items produces the sequence row, item #0 at 1, its elements at 2, then item #1 at 1.
        /// </summary>
        private List<DicomItemsModel> ProcessDataset(DicomDataset dataset, int level)
        {
            var dicomItems = new List<DicomItemsModel>();
 
            foreach (var item in dataset)
            {
                if (item == null) continue;
                var current = CreateDcmItem(item, level);

                dicomItems.Add(current);

                // 序列类型标签
                if (item is DicomSequence sequenceItem)
                {
                    for (int i = 0; i < sequenceItem.Items.Count; i++)
                    {
                        var seqTreeItem = new DicomItemsModel
                        {
                            Description = $"{current.Header}-{DicomTag.Item.DictionaryEntry.Name} #{i}",
                            Level = level + 1,
                            Header = $"({DicomTag.Item.Group:X4},{DicomTag.Item.Element:X4})"
                        };

                        // The header row uses the generic Item tag (FFFE,E000) and numbers items
                        // from 0.
                        dicomItems.Add(seqTreeItem);

                        //递归处理更深层次数据集
                        var nested = ProcessDataset(sequenceItem.Items[i], level + 2);
                        dicomItems.AddRange(nested);
                    }
                }

            }
            return dicomItems;
          
        }
        /// <summary>
        /// Only the display row for one item is built here; sequence children are added by
        /// ProcessDataset.
        /// </summary>
        private DicomItemsModel CreateDcmItem(DicomItem item, int level)
        {
            var dicomTreeItem = new DicomItemsModel
            {
                Description = item.Tag.DictionaryEntry.Name,
                Level = level,
                Header = $"({item.Tag.Group:X4},{item.Tag.Element:X4})"
            };




            switch (item)
            {
                // 域类型标签
                case DicomElement element:
                    if (element.Tag == DicomTag.PixelData)
                    {
                        dicomTreeItem.Content = "[Binary Pixel Data]";
                    }
                    else
                    {
                        // Only OB elements with over 100 values become a placeholder; other binary
                        // VRs are converted to strings.
                        if (element is DicomOtherByte && element.Count > 100)
                        {
                            dicomTreeItem.Content = "[Binary Data]";
                        }
                        else
                        {
                            // Multiple values are joined with a backslash, the DICOM value
                            // delimiter.
                            dicomTreeItem.Content = string.Join("\\", element.Get<string[]>());
                        }
                    }


                    break;

                // Encapsulated data is never expanded, only labelled.
                case DicomFragmentSequence sequence:
                    if (sequence.Tag == DicomTag.PixelData)
                        dicomTreeItem.Content = "[Binary Pixel Data]";
                    else
                        dicomTreeItem.Content = "[Binary Data]";
                    break;

                // Sequences fall here and show no content; their items follow as separate rows.
                default:
                    dicomTreeItem.Content = "";
                    break;
            }

            return dicomTreeItem;
        }


        /// <summary>
        /// The import URI and the static file counter are not reset.
        /// </summary>
        public void Clear()
        {
            _dicomImageInfo.Clear();
            _unDicomFiles.Clear();
            _dicomPathBag.Clear();
        }

        public void Dispose()
        {
            Clear();
        }
    }
}
