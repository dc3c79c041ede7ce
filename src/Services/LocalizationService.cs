/*
 * Finds the distinct strings that the extractor reports in the source code, and writes a value for
 * each one into a JSON resource file per supported language. Chinese languages get the source text
 * itself, and other languages get an AI translation or a fixed placeholder. Every language's file
 * is first loaded into an in-memory cache, which is used to skip strings already present
 * everywhere. New values are then written back every 100 strings. All counts, files and errors are
 * gathered in one ScanResult, which GenerateFullReportAsync passes to the report generator. The
 * enum operations only hand off to the optional enum processor.
 */
using Microsoft.Extensions.Logging;
using RALVAVEX.I18n.Interfaces;
using RALVAVEX.I18n.Configuration;
using RALVAVEX.I18n.Models;

namespace RALVAVEX.I18n.Services;

/// <summary>
/// 本地化核心服务
/// </summary>
public class LocalizationService : ILocalizationService
{
    private readonly ILogger<LocalizationService> _logger;
    private readonly II18nConfiguration _configuration;
    private readonly IResourceFileManager _resourceFileManager;
    private readonly IReportGenerator _reportGenerator;
    /// <summary>
    /// Extractor, translator and enum processor are optional; each public method that needs one
    /// returns an error result instead of throwing when it is absent.
    /// </summary>
    private readonly ILocalizationExtractor? _extractor;
    private readonly ITranslator? _translator;
    private readonly IEnumProcessor? _enumProcessor;

    public LocalizationService(
        ILogger<LocalizationService> logger,
        II18nConfiguration configuration,
        IResourceFileManager resourceFileManager,
        IReportGenerator reportGenerator,
        ILocalizationExtractor? extractor = null,
        ITranslator? translator = null,
        IEnumProcessor? enumProcessor = null)
    {
        _logger = logger;
        _configuration = configuration;
        _resourceFileManager = resourceFileManager;
        _reportGenerator = reportGenerator;
        _extractor = extractor;
        _translator = translator;
        _enumProcessor = enumProcessor;
    }

    /// <summary>
    /// 提取代码中的字符串并处理
    /// </summary>
    public async Task<ScanResult> ExtractAndTranslateCodeStringsAsync()
    {
        // This early return does not log anything, and ProcessingTime stays at its default of
        // zero.
        if (_extractor == null)
        {
            return new ScanResult { Errors = { "提取器服务未注册，请确保在 Debug 环境下启用 I18n 工具" } };
        }

        var result = new ScanResult();
        var startTime = DateTime.Now;

        try
        {
            _logger.LogInformation("开始提取代码字符串...");

            // 1. 提取代码中的中文字符串
            var extractedItems = await _extractor.ExtractAsync();
            // Keys are de-duplicated because the same text can be extracted more than once, and
            // each distinct text needs only one resource entry per language.
            var allStrings = extractedItems.Select(x => x.Key).Distinct().ToList();
            
            result.ExtractedCount = allStrings.Count;
            _logger.LogInformation("提取到 {Count} 个唯一的中文字符串", result.ExtractedCount);

            // Returning here leaves ProcessingTime unset, so a report built from this result shows
            // zero duration.
            if (allStrings.Count == 0)
            {
                _logger.LogInformation("没有找到需要翻译的中文字符串");
                return result;
            }

            // 2. 为每个语言处理资源文件
            await ProcessAllLanguageResourcesBatchAsync(allStrings, result);

            // ProcessingTime is set only when no exception escapes. Failures inside the batch step
            // are caught there and recorded in Errors, so they still reach this line.
            result.ProcessingTime = DateTime.Now - startTime;
            _logger.LogInformation("代码字符串处理完成，耗时: {Time}", result.ProcessingTime);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "提取和翻译代码字符串时发生错误");
            result.Errors.Add($"处理失败: {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// 处理枚举多语言 - 自动查找 RALVAVEX.Share.Enums.dll
    /// </summary>
    public async Task<ScanResult> ProcessEnumLanguagesAsync()
    {
        if (_enumProcessor == null)
        {
            return new ScanResult { Errors = { "枚举处理器服务未注册，请确保在 Debug 环境下启用 I18n 工具" } };
        }

        _logger.LogInformation("开始处理枚举多语言（自动查找 RALVAVEX.Share.Enums.dll）");
        return await _enumProcessor.ProcessEnumsAsync();
    }

    /// <summary>
    /// 处理指定代码的枚举多语言
    /// </summary>
    /// <param name="codes">枚举代码，多个值用逗号分隔（如: Status,OrderType）</param>
    public async Task<ScanResult> ProcessEnumLanguagesByCodesAsync(string codes)
    {
        if (_enumProcessor == null)
        {
            return new ScanResult { Errors = { "枚举处理器服务未注册，请确保在 Debug 环境下启用 I18n 工具" } };
        }

        _logger.LogInformation("开始处理指定代码的枚举多语言: {Codes}", codes);
        return await _enumProcessor.ProcessEnumsByCodesAsync(codes);
    }

    /// <summary>
    /// 生成完整处理报告
    /// </summary>
    public async Task<ProcessingReport> GenerateFullReportAsync()
    {
        try
        {
            // ExtractAndTranslateCodeStringsAsync catches its own exceptions into the result, so
            // an exception caught below comes from report generation, path building or saving.
            var scanResult = await ExtractAndTranslateCodeStringsAsync();
            var report = await _reportGenerator.GenerateReportAsync(scanResult);

            // 保存报告到文件
            var reportFilePath = Path.Combine(_configuration.ResourceDirectory, "LocalizationReport.txt");
            // The report goes to the configured ResourceDirectory, which is separate from the
            // per-language resource paths built by GetResourceFilePath. The bool returned by
            // SaveReportAsync is not checked.
            await _reportGenerator.SaveReportAsync(report, reportFilePath);

            return report;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "生成完整报告时发生错误");
            throw;
        }
    }

    /// <summary>
    /// 获取支持的语言列表
    /// </summary>
    public IEnumerable<LanguageInfo> GetSupportedLanguages()
    {
        // The projection is lazy, so the configuration is read again each time the returned
        // sequence is enumerated.
        return _configuration.SupportedLanguages.Select(code => new LanguageInfo
        {
            Code = code,
            Name = LanguageConfig.GetLanguageName(code),
            UseKeyAsValue = LanguageConfig.IsChinese(code)
        });
    }

    #region 私有方法

    /// <summary>
    /// 批量处理所有语言资源文件
    /// </summary>
    private async Task ProcessAllLanguageResourcesBatchAsync(List<string> strings, ScanResult result)
    {
        try
        {
            // 预加载所有语言资源文件到内存中
            var languageResourceCache = new Dictionary<string, Dictionary<string, string>>();
            var languageNewResources = new Dictionary<string, Dictionary<string, string>>();

            // 1. 加载所有语言资源文件
            foreach (var language in _configuration.SupportedLanguages)
            {
                // Each call walks up from the working directory to find the solution root. When no
                // project name is configured, it also scans for the Utility folder.
                var resourceFilePath = GetResourceFilePath(language);

                // 确保资源目录存在
                var resourceDir = Path.GetDirectoryName(resourceFilePath);
                if (!string.IsNullOrEmpty(resourceDir) && !Directory.Exists(resourceDir))
                {
                    Directory.CreateDirectory(resourceDir);
                    _logger.LogInformation("创建资源目录: {Directory}", resourceDir);
                }

                // This cache holds each language's existing entries and is the only source the
                // filter and the per-language skip checks read. It must be fully built before
                // filtering starts.
                languageResourceCache[language] = await _resourceFileManager.LoadResourceFileAsync(resourceFilePath);
                languageNewResources[language] = new Dictionary<string, string>();

                _logger.LogInformation("加载语言 {Language} 的资源文件: {FilePath}, 现有条目: {Count}",
                    language, resourceFilePath, languageResourceCache[language].Count);
            }

            // 2. 过滤出需要处理的字符串
            var stringsToProcess = FilterStringsToProcess(strings, languageResourceCache);
            _logger.LogInformation("需要处理 {ProcessCount} 个字符串（跳过 {SkipCount} 个已存在的）",
                stringsToProcess.Count, strings.Count - stringsToProcess.Count);

            if (stringsToProcess.Count == 0)
            {
                _logger.LogInformation("所有字符串都已存在，无需翻译");
                return;
            }

            // 3. 逐个处理字符串，每100个保存一次
            await ProcessStringsWithIncrementalSaveAsync(stringsToProcess, languageResourceCache, languageNewResources, result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "批量处理语言资源时发生错误");
            result.Errors.Add($"批量处理语言资源时发生错误: {ex.Message}");
        }
    }

    /// <summary>
    /// 过滤出需要处理的字符串
    /// </summary>
    private List<string> FilterStringsToProcess(List<string> strings, Dictionary<string, Dictionary<string, string>> languageResourceCache)
    {
        var stringsToProcess = new List<string>();

        foreach (var originalText in strings)
        {
            // A string is kept if even one language lacks it. For example, with three languages
            // and a string present in two, the string is kept, and the later loop writes only the
            // missing language.
            bool existsInAllLanguages = _configuration.SupportedLanguages
                .All(language => languageResourceCache[language].ContainsKey(originalText));

            if (!existsInAllLanguages)
            {
                stringsToProcess.Add(originalText);
            }
        }

        return stringsToProcess;
    }

    /// <summary>
    /// 使用增量保存方式处理字符串
    /// </summary>
    private async Task ProcessStringsWithIncrementalSaveAsync(
        List<string> strings,
        Dictionary<string, Dictionary<string, string>> languageResourceCache,
        Dictionary<string, Dictionary<string, string>> languageNewResources,
        ScanResult result)
    {
        var processedCount = 0;
        // The total covers every string-language pair, including pairs that are later skipped, so
        // progress advances on skips too. For example, 250 strings and 3 languages give 750
        // operations.
        var totalOperations = strings.Count * _configuration.SupportedLanguages.Length;
        var currentOperation = 0;

        _logger.LogInformation("开始处理 {TotalStrings} 个字符串，每 {BatchSize} 个字符串保存一次",
            strings.Count, 100);

        for (int stringIndex = 0; stringIndex < strings.Count; stringIndex++)
        {
            var originalText = strings[stringIndex];
            _logger.LogInformation("处理字符串 {Index}/{Total}: \"{Text}\"",
                stringIndex + 1, strings.Count,
                originalText.Length > 50 ? originalText.Substring(0, 50) + "..." : originalText);

            var languageIndex = 0;
            foreach (var language in _configuration.SupportedLanguages)
            {
                currentOperation++;
                languageIndex++;

                var existingResources = languageResourceCache[language];
                var newResources = languageNewResources[language];

                // Per-language check against the cache, so a string selected because another
                // language lacked it is not rewritten here.
                if (!existingResources.ContainsKey(originalText))
                {
                    _logger.LogInformation("  翻译到 {Language} ({LangIndex}/{LangTotal}) - 进度: {Progress:P1} ({Current}/{Total})",
                        language, languageIndex, _configuration.SupportedLanguages.Length,
                        (double)currentOperation / totalOperations, currentOperation, totalOperations);

                    // 获取翻译值，翻译失败时不保存，下次运行时重试
                    var translatedValue = await GetTranslatedValueAsync(originalText, language);
                    if (translatedValue == null)
                    {
                        // Skipping here keeps the failed pair out of both the pending set and the
                        // cache, so nothing is written for that language.
                        continue;
                    }

                    // 添加到新资源集合
                    newResources[originalText] = translatedValue;
                    // Keeps the cache in step with the values queued for writing.
                    existingResources[originalText] = translatedValue; // 更新缓存

                    _logger.LogInformation("  ✓ {Language}: \"{Result}\"", language,
                        translatedValue.Length > 50 ? translatedValue.Substring(0, 50) + "..." : translatedValue);
                }
                else
                {
                    _logger.LogDebug("  跳过 {Language}: 已存在", language);
                }
            }

            // processedCount always equals stringIndex + 1, since it grows once per outer
            // iteration.
            processedCount++;

            // 每100个字符串保存一次
            if (processedCount % 100 == 0 || stringIndex == strings.Count - 1)
            {
                _logger.LogInformation("执行增量保存 (已处理 {ProcessedCount}/{Total} 个字符串)...",
                    processedCount, strings.Count);

                await SaveIncrementalProgressAsync(languageNewResources, result);

                // 清空已保存的新资源，否则会重复保存
                foreach (var language in _configuration.SupportedLanguages)
                {
                    // Pending sets are cleared even for a language whose save threw. Those entries
                    // stay in the cache but are not written again during this run.
                    languageNewResources[language].Clear();
                }

                _logger.LogInformation("增量保存完成");
            }
        }
    }

    /// <summary>
    /// 执行增量保存
    /// </summary>
    private async Task SaveIncrementalProgressAsync(
        Dictionary<string, Dictionary<string, string>> languageNewResources,
        ScanResult result)
    {
        var saveIndex = 0;
        foreach (var language in _configuration.SupportedLanguages)
        {
            saveIndex++;
            var newResources = languageNewResources[language];

            // Languages with nothing pending are skipped, so the resource manager is called only
            // when there is something to write.
            if (newResources.Count > 0)
            {
                _logger.LogInformation("保存语言 {Index}/{Total}: {Language} ({Count} 个新条目)",
                    saveIndex, _configuration.SupportedLanguages.Length, language, newResources.Count);

                var resourceFilePath = GetResourceFilePath(language);
                _logger.LogDebug("  文件路径: {FilePath}", resourceFilePath);

                try
                {
                    var startTime = DateTime.Now;
                    var updatedCount = await _resourceFileManager.UpdateResourceFileAsync(resourceFilePath, newResources);
                    var duration = DateTime.Now - startTime;

                    // The count comes from the resource manager. A zero count leaves the file out
                    // of UpdatedFiles, ProcessedLanguages and the counts.
                    if (updatedCount > 0)
                    {
                        // Contains checks stop repeated incremental saves from listing the same
                        // file or language twice.
                        if (!result.UpdatedFiles.Contains(resourceFilePath))
                            result.UpdatedFiles.Add(resourceFilePath);

                        if (!result.ProcessedLanguages.Contains(language))
                            result.ProcessedLanguages.Add(language);

                        // Counts build up across incremental saves. For example, 100 entries in
                        // the first save and 50 in the last give 150 for that file.
                        result.FileUpdateCounts[resourceFilePath] = result.FileUpdateCounts.GetValueOrDefault(resourceFilePath) + updatedCount;

                        // Entries written to Chinese languages are source text, not translations,
                        // so they are kept out of TranslatedCount.
                        if (!LanguageConfig.IsChinese(language))
                            result.TranslatedCount += updatedCount;

                        _logger.LogInformation("  ✓ 更新成功: {Count} 个条目，耗时: {Duration}ms",
                            updatedCount, duration.TotalMilliseconds);
                    }
                    else
                    {
                        _logger.LogWarning("  ⚠ 更新失败或无变化");
                    }
                }
                catch (Exception ex)
                {
                    // A failing language is logged and recorded, and the remaining languages are
                    // still saved.
                    _logger.LogError(ex, "保存语言 {Language} 的资源文件时发生错误", language);
                    result.Errors.Add($"保存语言 {language} 时发生错误: {ex.Message}");
                }
            }
            else
            {
                _logger.LogDebug("  跳过 {Language}: 无新条目", language);
            }
        }
    }

    /// <summary>
    /// 获取翻译值 - 集成AI翻译功能
    /// 中文语言直接使用原文，外文使用AI翻译
    /// </summary>
    private async Task<string?> GetTranslatedValueAsync(string sourceText, string targetLanguage)
    {
        // 如果目标语言是中文，直接使用原文
        if (LanguageConfig.IsChinese(targetLanguage))
        {
            _logger.LogDebug("    中文语言 {Language}，直接使用原文", targetLanguage);
            // Chinese targets store the source text unchanged, and the translator is not called.
            return sourceText;
        }

        // 使用AI翻译服务
        if (_configuration.EnableAiTranslation && _translator != null)
        {
            _logger.LogDebug("    开始 AI 翻译: {Source} -> {Target}",
                sourceText.Length > 30 ? sourceText.Substring(0, 30) + "..." : sourceText, targetLanguage);

            var startTime = DateTime.Now;
            var request = new TranslationRequest
            {
                SourceText = sourceText,
                TargetLanguage = targetLanguage,
                Type = TranslationType.ErrorMessage,
                Context = "系统提示信息"
            };

            var response = await _translator.TranslateAsync(request);
            var duration = DateTime.Now - startTime;

            if (response.Success)
            {
                _logger.LogDebug("    AI 翻译成功，耗时: {Duration}ms", duration.TotalMilliseconds);
                return response.TranslatedText;
            }
            else
            {
                _logger.LogWarning("    AI 翻译失败: {Error}，耗时: {Duration}ms",
                    response.ErrorMessage, duration.TotalMilliseconds);
                // 翻译失败时不写入占位符，返回 null
                return null;
            }
        }

        // AI翻译未启用时使用默认值
        _logger.LogDebug("    AI 翻译未启用，使用默认值");
        // This fixed placeholder is written to the file, and for non-Chinese languages it is
        // counted in TranslatedCount.
        return "待翻译";
    }



    /// <summary>
    /// 获取资源文件路径
    /// </summary>
    private string GetResourceFilePath(string language)
    {
        // 构建文件名: CustomStringLocalizer.{language}.json
        var fileName = $"CustomStringLocalizer.{language}.json";

        // 构建完整路径: {SolutionRoot}/{UtilityProjectName}/Resources/RALVAVEXLocalization/CustomStringLocalizer.{language}.json
        var utilityProjectPath = GetUtilityProjectPath();
        // The result has the form {solution root}/{project
        // folder}/Resources/RALVAVEXLocalization/CustomStringLocalizer.{language}.json.
        return Path.Combine(utilityProjectPath, "Resources", "RALVAVEXLocalization", fileName);
    }

    /// <summary>
    /// 获取实际的 Utility 项目路径
    /// </summary>
    private string GetUtilityProjectPath()
    {
        // 如果配置中有具体的项目名，直接使用
        var utilityProjectName = _configuration.UtilityProjectName;
        // Both null and empty names trigger the directory scan, which runs again on every call
        // because the result is not stored.
        if (string.IsNullOrEmpty(utilityProjectName))
        {
            // 尝试自动查找
            utilityProjectName = FindUtilityProject();
        }

        // 使用解决方案根目录构建完整路径
        var solutionRoot = GetSolutionRootDirectory();
        return Path.Combine(solutionRoot, utilityProjectName);
    }

    /// <summary>
    /// 查找工具项目文件夹（不一定是Utility文件夹）
    /// </summary>
    private string FindUtilityProject()
    {
        try
        {
            var solutionRoot = GetSolutionRootDirectory();
            // Only the direct children of the solution root are examined; nested project folders
            // are not searched.
            var directories = Directory.GetDirectories(solutionRoot, "*", SearchOption.TopDirectoryOnly);

            // 优先查找包含 Utility 的文件夹
            foreach (var dir in directories)
            {
                var dirName = Path.GetFileName(dir);
                // Only folders named RALVAVEX.*.Utility count, excluding RALVAVEX.Utility itself;
                // the first match in directory order wins.
                if (dirName.StartsWith("RALVAVEX.", StringComparison.OrdinalIgnoreCase) &&
                    dirName.EndsWith(".Utility", StringComparison.OrdinalIgnoreCase) &&
                    !dirName.Equals("RALVAVEX.Utility", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogInformation("自动找到 Utility 项目: {Project}", dirName);
                    return dirName;
                }
            }

            // 如果没有 Utility 文件夹，使用默认的 Utility
            _logger.LogWarning("未找到具体项目的 Utility 文件夹，使用默认值: RALVAVEX.Common.Utility");
            // The same default name is returned when no folder matches and when the scan throws,
            // so the caller always gets a folder name.
            return "RALVAVEX.Common.Utility";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "查找 Utility 项目时发生错误");
            return "RALVAVEX.Common.Utility";
        }
    }

    /// <summary>
    /// 获取解决方案根目录
    /// </summary>
    private string GetSolutionRootDirectory()
    {
        // 从当前执行目录向上查找包含 .sln 文件的目录
        var currentDir = Directory.GetCurrentDirectory();
        var directoryInfo = new DirectoryInfo(currentDir);

        while (directoryInfo != null)
        {
            var solutionFiles = directoryInfo.GetFiles("*.sln");
            // The nearest ancestor, including the starting directory, that holds any .sln file is
            // taken as the root.
            if (solutionFiles.Any())
            {
                return directoryInfo.FullName;
            }
            directoryInfo = directoryInfo.Parent;
        }

        // 如果找不到解决方案文件，返回当前目录
        return currentDir;
    }

    #endregion
}
