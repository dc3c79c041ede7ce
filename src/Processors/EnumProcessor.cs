/*
 * Finds enum types in a separately built assembly, reads each member's DescriptionAttribute text,
 * and writes translations of those texts into one .resx file per configured language. The two
 * Process methods locate the assembly, check the resource directory, reflect over enums that carry
 * EnumLanguageAttribute, and pass the resulting EnumInfo list to ProcessEnumsBatchAsync. The batch
 * step loads each language's existing entries once and collects only keys not already present.
 * Files are written only after every enum and language has been visited. The Process methods
 * report failures through ScanResult.Errors, while GetEnumInfosAsync lets loading exceptions
 * propagate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Resources.NetStandard;
using Microsoft.Extensions.Logging;
using RALVAVEX.I18n.Configuration;
using RALVAVEX.I18n.Interfaces;
using RALVAVEX.I18n.Models;
using RALVAVEX.Utility;
using RALVAVEX.Utility.Extenisons;

namespace RALVAVEX.I18n.Processors
{
    /// <summary>
    /// 枚举处理器
    /// </summary>
    public class EnumProcessor : IEnumProcessor
    {
        private readonly ILogger<EnumProcessor> _logger;
        /// <summary>
        /// Supplies EnumAssemblyName, ResourceDirectory (resolved against the solution root),
        /// SupportedLanguages and EnableAiTranslation. Every path and loop in this class depends on
        /// these values.
        /// </summary>
        private readonly II18nConfiguration _configuration;
        /// <summary>
        /// Consulted only when AI translation is enabled and the target language is not Chinese. A
        /// null value is tolerated and handled where it is used.
        /// </summary>
        private readonly ITranslator _translator;
        /// <summary>
        /// Loads existing resx entries into a key/object dictionary and later merges the new
        /// entries into the file.
        /// </summary>
        private readonly IResourceFileManager _resourceFileManager;

        /// <summary>
        /// Stores the dependencies without validating them. The only null check is for the
        /// translator, in GetTranslatedValueAsync.
        /// </summary>
        public EnumProcessor(
            ILogger<EnumProcessor> logger,
            II18nConfiguration configuration,
            ITranslator translator,
            IResourceFileManager resourceFileManager)
        {
            _logger = logger;
            _configuration = configuration;
            _translator = translator;
            _resourceFileManager = resourceFileManager;
        }

        /// <summary>
        /// 处理所有枚举
        /// </summary>
        public async Task<ScanResult> ProcessEnumsAsync()
        {
            // The same result object is returned on every path, including early exits, and
            // ProcessEnumsBatchAsync adds its counts and errors to it.
            var result = new ScanResult();
            var startTime = DateTime.Now;

            try
            {
                _logger.LogInformation("=== 开始枚举处理流程 ===");

                // 查找枚举程序集
                _logger.LogInformation("步骤 1: 查找 {AssemblyName} 程序集...", _configuration.EnumAssemblyName);
                // Each of the four steps is timed separately so the summary log at the end can
                // show how the total time is split.
                var step1Start = DateTime.Now;
                var enumAssembly = FindEnumsAssembly();
                var step1Duration = DateTime.Now - step1Start;
                _logger.LogInformation("步骤 1 完成，耗时: {Duration}ms", step1Duration.TotalMilliseconds);

                // FindEnumsAssembly never throws; an empty string is its only failure signal,
                // covering a blank name, a missing file and any exception during the search.
                if (string.IsNullOrEmpty(enumAssembly))
                {
                    result.Errors.Add($"未找到 {_configuration.EnumAssemblyName}，请确保程序集已编译到 bin 目录");
                    return result;
                }

                // 验证枚举资源目录
                _logger.LogInformation("步骤 2: 验证枚举资源目录...");
                var step2Start = DateTime.Now;
                // This check can create the resource directory as a side effect, so a first run on
                // a fresh checkout passes when the parent folder exists.
                var isValidDirectory = ValidateEnumResourceDirectory();
                var step2Duration = DateTime.Now - step2Start;
                _logger.LogInformation("步骤 2 完成，耗时: {Duration}ms, 结果: {Result}", 
                    step2Duration.TotalMilliseconds, isValidDirectory ? "成功" : "失败");

                if (!isValidDirectory)
                {
                    result.Errors.Add("无法访问枚举资源目录，请确保 RALVAVEX.ValueObject 项目存在");
                    return result;
                }

                // 从程序集加载枚举信息（包含资源文件加载）
                _logger.LogInformation("步骤 3: 从程序集加载枚举信息...");
                var step3Start = DateTime.Now;
                // Exceptions from reflection are rethrown by the loader and end up in the catch
                // below, with Errors receiving the message.
                var enumInfos = await GetEnumInfosFromAssemblyAsync(enumAssembly);
                var step3Duration = DateTime.Now - step3Start;
                _logger.LogInformation("步骤 3 完成，耗时: {Duration}ms, 找到 {Count} 个枚举类型", 
                    step3Duration.TotalMilliseconds, enumInfos.Count());

                // 批量处理枚举
                _logger.LogInformation("步骤 4: 批量处理枚举翻译...");
                var step4Start = DateTime.Now;
                // The batch step catches its own exceptions, so a translation or file failure
                // appears in result.Errors rather than reaching the catch below.
                await ProcessEnumsBatchAsync(enumInfos, result);
                var step4Duration = DateTime.Now - step4Start;
                _logger.LogInformation("步骤 4 完成，耗时: {Duration}ms", step4Duration.TotalMilliseconds);

                // ProcessingTime is set only on this success path; early returns and caught
                // exceptions leave it at its default.
                result.ProcessingTime = DateTime.Now - startTime;
                _logger.LogInformation("=== 枚举处理流程完成 ===");
                _logger.LogInformation("总耗时: {Time}, 步骤耗时分布: 查找程序集({Step1}ms) + 验证目录({Step2}ms) + 加载枚举({Step3}ms) + 处理翻译({Step4}ms)",
                    result.ProcessingTime, step1Duration.TotalMilliseconds, step2Duration.TotalMilliseconds, 
                    step3Duration.TotalMilliseconds, step4Duration.TotalMilliseconds);
            }
            catch (Exception ex)
            {
                // Any exception from steps 1 to 3 ends the run here. Nothing has been written yet,
                // because files are only written at the end of step 4.
                _logger.LogError(ex, "处理枚举时发生错误");
                result.Errors.Add($"处理枚举时发生错误: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// 根据指定的枚举代码进行处理
        /// </summary>
        /// <param name="codes">枚举代码列表，用英文逗号分隔</param>
        /// <returns>处理结果</returns>
        public async Task<ScanResult> ProcessEnumsByCodesAsync(string codes)
        {
            // Performs the same pipeline as ProcessEnumsAsync, except that all enums are loaded
            // first and then narrowed to the requested codes before the batch step.
            var result = new ScanResult();
            var startTime = DateTime.Now;

            try
            {
                // Null, empty or whitespace-only input is rejected before any assembly search.
                if (string.IsNullOrWhiteSpace(codes))
                {
                    result.Errors.Add("枚举代码参数不能为空");
                    return result;
                }

                // Input that produces no items after splitting is reported separately from blank
                // input.
                var codeList = codes.StringToList(',', false);
                if (codeList.Count == 0)
                {
                    result.Errors.Add("没有找到有效的枚举代码");
                    return result;
                }

                // The assembly and directory checks that follow repeat those of ProcessEnumsAsync,
                // with the same error texts but without per-step timing.
                _logger.LogInformation("准备处理指定的枚举代码: {Codes}", string.Join(", ", codeList));

                // 查找枚举程序集
                var enumAssembly = FindEnumsAssembly();
                if (string.IsNullOrEmpty(enumAssembly))
                {
                    result.Errors.Add($"未找到 {_configuration.EnumAssemblyName}，请确保程序集已编译到 bin 目录");
                    return result;
                }

                // 验证枚举资源目录
                if (!ValidateEnumResourceDirectory())
                {
                    result.Errors.Add("无法访问枚举资源目录，请确保 RALVAVEX.ValueObject 项目存在");
                    return result;
                }

                // 获取所有枚举信息
                var allEnumInfos = await GetEnumInfosFromAssemblyAsync(enumAssembly);

                // 过滤出指定的枚举
                var targetEnums = allEnumInfos.Where(e => codeList.ContainsIgnoreCase(e.Code, false)).ToList();

                // Filtering compares against EnumInfo.Code, which is the attribute's code or, when
                // that is blank, the enum's type name, as resolved in GetEnumCode.
                _logger.LogInformation("找到 {Total} 个枚举类型，其中 {Target} 个匹配指定代码", 
                    allEnumInfos.Count(), targetEnums.Count);

                // An error is recorded only when no code matches. If some codes match and others
                // do not, the matches are processed and the unmatched codes produce no error.
                if (targetEnums.Count == 0)
                {
                    result.Errors.Add($"没有找到匹配代码 [{string.Join(", ", codeList)}] 的枚举");
                    return result;
                }

                // 批量处理枚举
                await ProcessEnumsBatchAsync(targetEnums, result);

                // The elapsed time covers the whole load, including every enum in the assembly,
                // not just the filtered ones.
                result.ProcessingTime = DateTime.Now - startTime;
                _logger.LogInformation("指定枚举处理完成，耗时: {Time}", result.ProcessingTime);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "处理指定枚举时发生错误");
                result.Errors.Add($"处理指定枚举时发生错误: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// 获取枚举信息列表
        /// </summary>
        public async Task<IEnumerable<EnumInfo>> GetEnumInfosAsync()
        {
            // Unlike the Process methods, this skips directory validation and returns an empty
            // sequence when no assembly is found. Loading errors are not caught here.
            var enumAssembly = FindEnumsAssembly();
            if (string.IsNullOrEmpty(enumAssembly))
            {
                return Enumerable.Empty<EnumInfo>();
            }

            return await GetEnumInfosFromAssemblyAsync(enumAssembly);
        }

        /// <summary>
        /// 从程序集获取枚举信息列表
        /// </summary>
        private async Task<IEnumerable<EnumInfo>> GetEnumInfosFromAssemblyAsync(string assemblyPath)
        {
            // Enums whose EnumInfo could not be built are left out, so the list can be shorter
            // than the number of attributed enums.
            var enumInfos = new List<EnumInfo>();

            try
            {
                // 加载程序集
                var assembly = Assembly.LoadFrom(assemblyPath);
                
                // 获取所有枚举类型
                var enumTypes = assembly.GetTypes().Where(t => t.IsEnum);
                
                // 过滤出有 EnumLanguageAttribute 的枚举
                var validEnumTypes = new List<Type>();
                // enumTypes is a lazy query over GetTypes(). It is enumerated here and again by
                // Count() in the log below.
                foreach (var enumType in enumTypes)
                {
                    // Enums without EnumLanguageAttribute are never translated or written,
                    // whatever their members.
                    var attribute = Attribute.GetCustomAttribute(enumType, typeof(EnumLanguageAttribute)) as EnumLanguageAttribute;
                    if (attribute != null)
                    {
                        validEnumTypes.Add(enumType);
                    }
                }

                // The first count is every enum in the assembly; the second is the number that
                // will actually be turned into EnumInfo objects.
                _logger.LogInformation("找到 {Total} 个枚举类型，其中 {WithAttribute} 个有 EnumLanguageAttribute", 
                    enumTypes.Count(), validEnumTypes.Count);

                // CreateEnumInfoAsync returns null instead of throwing, so one enum that fails is
                // logged and skipped while the rest continue.
                foreach (var enumType in validEnumTypes)
                {
                    var enumInfo = await CreateEnumInfoAsync(enumType);
                    if (enumInfo != null)
                    {
                        enumInfos.Add(enumInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrowing lets callers see load failures, such as an exception from GetTypes
                // when a dependency of the enum assembly cannot be resolved.
                _logger.LogError(ex, "获取枚举信息时发生错误");
                throw;
            }

            return enumInfos;
        }

        /// <summary>
        /// 创建枚举信息对象
        /// </summary>
        private Task<EnumInfo> CreateEnumInfoAsync(Type enumType)
        {
            // The work is synchronous and only wrapped in Task.FromResult, so the await in the
            // caller completes immediately.
            try
            {
                // 获取 EnumLanguageAttribute 中的 Code
                var code = GetEnumCode(enumType);

                // 获取枚举成员
                var members = new Dictionary<string, string>();
                // Members are keyed by name in Enum.GetNames order. For example, a member Paid
                // with [Description("Paid in full")] maps Paid → "Paid in full", and a member with
                // no Description maps to its own name, such as Unknown → "Unknown".
                foreach (var name in Enum.GetNames(enumType))
                {
                    var field = enumType.GetField(name);
                    var description = field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
                    members[name] = description;
                }

                // Code comes from GetEnumCode, which throws if the attribute is missing. The
                // caller has already filtered for it, so that throw is reached only through the
                // catch below.
                return Task.FromResult(new EnumInfo
                {
                    EnumType = enumType,
                    Code = code,
                    Members = members
                });
            }
            catch (Exception ex)
            {
                // A null return is the failure signal that GetEnumInfosFromAssemblyAsync checks
                // before adding the enum to its list.
                _logger.LogError(ex, "创建枚举信息时发生错误: {EnumType}", enumType.Name);
                return Task.FromResult<EnumInfo>(null);
            }
        }

        /// <summary>
        /// 批量处理枚举
        /// </summary>
        private async Task ProcessEnumsBatchAsync(IEnumerable<EnumInfo> enumInfos, ScanResult result)
        {
            try
            {
                // 预加载所有语言的资源文件
                var languageResourceCache = new Dictionary<string, Dictionary<string, object>>();
                // New entries are kept apart from the loaded ones, so the final write knows
                // exactly what was added and can skip languages with nothing new.
                var languageNewResources = new Dictionary<string, Dictionary<string, object>>();

                // 检查资源目录参数
                if (!_configuration.ResourceDirectory.HasValue())
                {
                    // This only warns; processing continues and paths are still built from the
                    // configured value.
                    _logger.LogWarning("EnumResourceDirectory参数不能为空");
                }

                // Every supported language's file is loaded before any translation, so each skip
                // check below is a dictionary lookup rather than a file read.
                foreach (var language in _configuration.SupportedLanguages)
                {
                    var resourceFilePath = GetResourceFilePath(language);
                    var directory = Path.GetDirectoryName(resourceFilePath);
                    
                    // 确保目录存在
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        // The directory is created before loading, so the later write has a folder
                        // to go into even when the file does not exist yet.
                        Directory.CreateDirectory(directory);
                        _logger.LogInformation("创建枚举资源目录: {Directory}", directory);
                    }
                    
                    // This cache is not updated during the run. Each skip check compares against
                    // the file as it was before this run started.
                    languageResourceCache[language] = _resourceFileManager.LoadResXResourceFileAsObjects(resourceFilePath);
                    languageNewResources[language] = new Dictionary<string, object>();
                    _logger.LogInformation("加载语言 {Language} 的资源文件: {FilePath}, 现有条目: {Count}", 
                        language, resourceFilePath, languageResourceCache[language].Count);
                }

                // enumInfos is an IEnumerable and is counted and iterated more than once here;
                // with a List, as the callers pass, that is cheap.
                _logger.LogInformation("开始处理 {EnumCount} 个枚举，共 {LanguageCount} 种语言", enumInfos.Count(), _configuration.SupportedLanguages.Length);

                // 为每个枚举生成多语言资源
                var enumIndex = 0;
                var totalEnums = enumInfos.Count();
                // Progress counts enum/language pairs. For example, 4 enums × 3 languages gives 12
                // operations, whatever the member counts.
                var totalLanguageOperations = totalEnums * _configuration.SupportedLanguages.Length;
                var completedLanguageOperations = 0;

                foreach (var enumInfo in enumInfos)
                {
                    enumIndex++;
                    _logger.LogInformation("处理枚举 {Index}/{Total}: {EnumType} (Code: {Code}, Members: {MemberCount})", 
                        enumIndex, totalEnums, enumInfo.EnumType.Name, enumInfo.Code, enumInfo.Members.Count());

                    var languageIndex = 0;
                    foreach (var language in _configuration.SupportedLanguages)
                    {
                        languageIndex++;
                        var existingResources = languageResourceCache[language];
                        var newResources = languageNewResources[language];

                        // This division runs only inside both loops, so totalLanguageOperations is
                        // at least 1 here. With 5 of 12 pairs done, it logs 41.7% using the P1
                        // format.
                        var progress = (double)completedLanguageOperations / totalLanguageOperations;
                        _logger.LogInformation("  处理语言 {Language} ({LangIndex}/{LangTotal}) - 总进度: {Progress:P1} ({Current}/{Total})", 
                            language, languageIndex, _configuration.SupportedLanguages.Length, progress, 
                            completedLanguageOperations, totalLanguageOperations);

                        // 处理枚举的每个成员
                        var memberIndex = 0;
                        var newMembersForThisLanguage = 0;
                        foreach (var member in enumInfo.Members)
                        {
                            // Keys follow Enum_{Code}_{MemberName}; code OrderStatus and member
                            // Paid give Enum_OrderStatus_Paid in every language file. Presence in
                            // the file loaded at start is the only skip test, so existing entries
                            // are never requested again or overwritten.
                            memberIndex++;
                            // 生成资源键名
                            var resourceKey = $"Enum_{enumInfo.Code}_{member.Key}";
                            
                            // 检查是否已存在
                            if (!existingResources.ContainsKey(resourceKey))
                            {
                                // Long source texts are cut to 30 characters plus "..." in the log
                                // only; the full text is still sent for translation.
                                _logger.LogInformation("    翻译成员 {MemberIndex}/{MemberTotal}: {Key} = \"{Value}\"", 
                                    memberIndex, enumInfo.Members.Count(), member.Key, 
                                    member.Value.Length > 30 ? member.Value.Substring(0, 30) + "..." : member.Value);

                                var startTime = DateTime.Now;
                                // 获取翻译值
                                var translatedValue = await GetTranslatedValueAsync(member.Value, language, member.Key);
                                var duration = DateTime.Now - startTime;
                                // 翻译失败时不保存，下次运行时重试
                                if (translatedValue == null)
                                {
                                    // The counters are skipped as well, so
                                    // newMembersForThisLanguage and ExtractedCount count only
                                    // entries that will be written.
                                    continue;
                                }

                                // 添加新条目
                                newResources[resourceKey] = new ResXDataNode(resourceKey, translatedValue) { Comment = member.Value };
                                // Each node stores the source description as its resx comment.
                                // ExtractedCount sums across languages, so one new member in three
                                // languages adds 3. If two enums resolve to the same code and
                                // member name, the indexer keeps the later value while both are
                                // counted.
                                result.ExtractedCount++;
                                newMembersForThisLanguage++;

                                _logger.LogInformation("    ✓ 翻译完成，耗时: {Duration}ms, 结果: \"{Result}\"", 
                                    duration.TotalMilliseconds, 
                                    translatedValue.Length > 30 ? translatedValue.Substring(0, 30) + "..." : translatedValue);
                            }
                            else
                            {
                                _logger.LogDebug("    跳过已存在: {Key}", resourceKey);
                            }
                        }
                        
                        _logger.LogInformation("  语言 {Language} 完成，新增 {NewCount} 个条目", language, newMembersForThisLanguage);
                        // Advances once per enum/language pair, regardless of how many members
                        // were new.
                        completedLanguageOperations++;
                    }
                    
                    _logger.LogInformation("枚举 {EnumType} 处理完成", enumInfo.EnumType.Name);
                }

                // 批量更新所有语言的资源文件
                foreach (var language in _configuration.SupportedLanguages)
                {
                    // This loop runs only if the translation loops finished without an exception.
                    // An exception there goes straight to the catch, and no language file is
                    // written.
                    var newResources = languageNewResources[language];
                    if (newResources.Count > 0)
                    {
                        var resourceFilePath = GetResourceFilePath(language);
                        var existingResources = languageResourceCache[language];

                        // Both the pre-run entries and the new ones are passed, so the manager can
                        // write a file that keeps the old keys and adds the new ones.
                        if (_resourceFileManager.UpdateResXResourceFile(resourceFilePath, existingResources, newResources))
                        {
                            // The Contains checks keep the lists free of duplicates if the same
                            // path or language is reported more than once into this result.
                            if (!result.UpdatedFiles.Contains(resourceFilePath))
                            {
                                result.UpdatedFiles.Add(resourceFilePath);
                            }
                            if (!result.ProcessedLanguages.Contains(language))
                            {
                                result.ProcessedLanguages.Add(language);
                            }
                            // The count stored is the number of new keys for this file in this
                            // call, assigned rather than added.
                            result.FileUpdateCounts[resourceFilePath] = newResources.Count;
                            _logger.LogInformation("更新语言 {Language} 资源文件: {FilePath}, 新增 {Count} 个条目", 
                                language, resourceFilePath, newResources.Count);
                        }
                        else
                        {
                            // A failed write for one language is recorded and the loop moves on to
                            // the remaining languages.
                            result.Errors.Add($"更新语言 {language} 资源文件失败: {resourceFilePath}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from translation or path resolution end the whole batch. Entries already
                // collected in memory are then not written.
                _logger.LogError(ex, "批量处理枚举时发生错误");
                result.Errors.Add($"批量处理枚举时发生错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 获取翻译值
        /// </summary>
        private async Task<string?> GetTranslatedValueAsync(string sourceText, string targetLanguage, string memberName)
        {
            // Returns null only when an AI translation attempt reports failure; every other
            // outcome yields a string that will be stored.
            _logger.LogDebug("      开始翻译: \"{Source}\" -> {Language} (成员: {Member})", 
                sourceText, targetLanguage, memberName);

            // 如果是中文，直接返回成员名
            if (LanguageConfig.IsChinese(targetLanguage))
            {
                _logger.LogDebug("      中文语言，使用成员名: {MemberName}", memberName);
                // For languages that LanguageConfig.IsChinese accepts, the stored value is the
                // member name, not the Description text, and the translator is never called.
                return memberName;
            }

            // 如果启用了 AI 翻译，尝试调用
            if (_configuration.EnableAiTranslation)
            {
                if (_translator == null)
                {
                    _logger.LogWarning("      翻译器未初始化，使用默认值");
                    // This placeholder is saved like a translation, so the key counts as existing
                    // on later runs and will not be translated again by this class.
                    return "待翻译";
                }

                _logger.LogDebug("      调用 AI 翻译服务...");
                var startTime = DateTime.Now;

                // Type Enum and the member-name context go to the translator along with the
                // Description text as the source.
                var request = new TranslationRequest
                {
                    SourceText = sourceText,
                    TargetLanguage = targetLanguage,
                    Type = TranslationType.Enum,
                    Context = $"枚举成员: {memberName}"
                };

                // Exceptions thrown by the translator are not caught here; they reach the catch in
                // ProcessEnumsBatchAsync and stop the batch.
                var response = await _translator.TranslateAsync(request);
                var duration = DateTime.Now - startTime;
                
                if (response.Success)
                {
                    _logger.LogDebug("      AI 翻译成功，耗时: {Duration}ms", duration.TotalMilliseconds);
                    return response.TranslatedText;
                }
                else
                {
                    _logger.LogWarning("      AI 翻译失败: {Error}，耗时: {Duration}ms", 
                        response.ErrorMessage, duration.TotalMilliseconds);
                    // A failed translation stores nothing, so the member is translated again on
                    // the next run.
                    return null;
                }
            }

            // 默认情况下返回占位符
            _logger.LogDebug("      AI 翻译未启用，使用默认值");
            // With AI translation disabled, every non-Chinese entry receives this placeholder,
            // which is then treated as an existing key on later runs.
            return "待翻译";
        }

        /// <summary>
        /// 获取枚举代码 - 从 EnumLanguageAttribute 中读取
        /// </summary>
        private string GetEnumCode(Type enumType)
        {
            // 获取 EnumLanguageAttribute
            var attribute = Attribute.GetCustomAttribute(enumType, typeof(EnumLanguageAttribute)) as EnumLanguageAttribute;
            // A blank Code falls back to the type name. For example, [EnumLanguage] on enum
            // OrderStatus with no code gives "OrderStatus", and the keys become
            // Enum_OrderStatus_*.
            if (attribute != null)
            {
                var code = attribute.Code;
                if (!code.HasValue())
                {
                    code = enumType.Name;
                }
                return code;
            }
            // Reached only for an enum without the attribute; the caller CreateEnumInfoAsync turns
            // this into a skipped enum.
            throw new InvalidOperationException($"枚举 {enumType.Name} 没有 EnumLanguageAttribute 属性");
        }

        /// <summary>
        /// 获取资源文件路径
        /// </summary>
        private string GetResourceFilePath(string language)
        {
            // zh-CN maps to the neutral file. Four named cultures get short suffixes (note the
            // lowercase zh-tw), and any other language uses its name as given, for example ja-JP →
            // EnumLanguage.ja-JP.resx.
            var fileName = language switch
            {
                "zh-CN" => $"EnumLanguage.resx",
                "en-US" => $"EnumLanguage.en.resx",
                "de-DE" => $"EnumLanguage.de.resx",
                "fr-FR" => $"EnumLanguage.fr.resx",
                "zh-TW" => $"EnumLanguage.zh-tw.resx",
                _ => $"EnumLanguage.{language}.resx"
            };

            // 使用动态解析的解决方案根目录，而不是硬编码路径
            var solutionRoot = GetSolutionRootDirectory();
            // Each call repeats the directory walk in GetSolutionRootDirectory. If
            // ResourceDirectory is an absolute path, Path.Combine discards the solution root.
            return Path.Combine(Path.Combine(solutionRoot, _configuration.ResourceDirectory), fileName);
        }

        /// <summary>
        /// 获取解决方案根目录
        /// </summary>
        /// <returns>解决方案根目录路径</returns>
        private string GetSolutionRootDirectory()
        {
            // Walks upward from the application's base directory to the nearest folder holding a
            // .sln file; falls back to a fixed relative path, then throws.
            _logger.LogDebug("      开始查找解决方案根目录...");
            var startTime = DateTime.Now;
            
            // 从当前程序集的位置开始搜索
            var currentAssemblyLocation = AppContext.BaseDirectory;
            _logger.LogDebug("      AppContext.BaseDirectory: {BaseDirectory}", currentAssemblyLocation);
            var currentDir = new DirectoryInfo(currentAssemblyLocation);
            
            // 向上搜索直到找到解决方案文件
            var searchCount = 0;
            while (currentDir != null)
            {
                searchCount++;
                _logger.LogDebug("      搜索目录 {Count}: {Directory}", searchCount, currentDir.FullName);
                
                // Only the top level of each directory is checked, and the first ancestor with any
                // *.sln file wins.
                if (currentDir.GetFiles("*.sln").Any())
                {
                    var searchDuration = DateTime.Now - startTime;
                    _logger.LogDebug("      ✓ 找到解决方案文件，搜索了 {Count} 个目录，耗时: {Duration}ms", 
                        searchCount, searchDuration.TotalMilliseconds);
                    return currentDir.FullName;
                }
                // Parent becomes null above the filesystem root, which ends the walk.
                currentDir = currentDir.Parent;
            }
            
            // 如果没有找到解决方案文件，尝试相对路径
            _logger.LogWarning("      未找到解决方案文件，尝试相对路径...");
            // BaseDirectory ends with a separator, so four ".." segments climb four folders above
            // the output folder. For example, /work/app/bin/Debug/out/ resolves to /work.
            var relativePath = Path.GetFullPath(Path.Combine(currentAssemblyLocation, "..", "..", "..", ".."));
            _logger.LogDebug("      尝试相对路径: {RelativePath}", relativePath);
            if (Directory.Exists(relativePath))
            {
                var totalDuration = DateTime.Now - startTime;
                _logger.LogDebug("      ✓ 使用相对路径，总耗时: {Duration}ms", totalDuration.TotalMilliseconds);
                return relativePath;
            }
            
            var finalDuration = DateTime.Now - startTime;
            _logger.LogError("      ✗ 无法找到解决方案根目录，总耗时: {Duration}ms", finalDuration.TotalMilliseconds);
            // Callers differ: ValidateEnumResourceDirectory and FindEnumsAssembly catch this and
            // return false or empty, while path building during the batch lets it reach the
            // batch's catch.
            throw new DirectoryNotFoundException("无法找到解决方案根目录");
        }

        /// <summary>
        /// 查找枚举程序集
        /// </summary>
        /// <returns>枚举程序集路径</returns>
        private string FindEnumsAssembly()
        {
            try
            {
                // The name is used as a literal file name in Path.Combine and as the search
                // pattern below, so it has to match the file on disk, including its extension.
                var assemblyName = _configuration.EnumAssemblyName;
                if (!assemblyName.HasValue())
                {
                    _logger.LogWarning("    EnumAssemblyName参数为空");
                    return string.Empty;
                }

                _logger.LogInformation("    开始查找 {AssemblyName} 程序集...", assemblyName);

                // 从当前程序集的位置开始搜索
                var locationStart = DateTime.Now;
                // This is the location of the assembly containing this processor, not of the enum
                // assembly. It can be empty when the assembly was not loaded from a file, which
                // the check below handles.
                var currentAssemblyLocation = Assembly.GetExecutingAssembly().Location;
                var currentDir = Path.GetDirectoryName(currentAssemblyLocation);
                var locationDuration = DateTime.Now - locationStart;
                
                _logger.LogInformation("    当前程序集位置: {Location}", currentAssemblyLocation);
                _logger.LogInformation("    Bin 目录: {BinDirectory}", currentDir);
                _logger.LogInformation("    获取程序集位置耗时: {Duration}ms", locationDuration.TotalMilliseconds);

                if (string.IsNullOrEmpty(currentDir))
                {
                    _logger.LogWarning("    无法获取当前程序集目录");
                    return string.Empty;
                }

                // 在当前 bin 目录下查找
                _logger.LogInformation("    步骤 1: 在当前 bin 目录查找...");
                var binStart = DateTime.Now;
                // First candidate: the enum assembly sitting next to this processor's own
                // assembly.
                var assemblyPath = Path.Combine(currentDir, assemblyName);
                var existsInBin = File.Exists(assemblyPath);
                var binDuration = DateTime.Now - binStart;
                
                _logger.LogInformation("    检查路径: {Path}, 存在: {Exists}, 耗时: {Duration}ms", 
                    assemblyPath, existsInBin, binDuration.TotalMilliseconds);
                
                if (existsInBin)
                {
                    _logger.LogInformation("    ✓ 找到枚举程序集: {AssemblyPath}", assemblyPath);
                    return assemblyPath;
                }

                // 在父目录的 bin 目录下查找
                _logger.LogInformation("    步骤 2: 在父目录的 bin 目录查找...");
                var parentBinStart = DateTime.Now;
                // Second candidate: a sibling folder named bin beside the current folder. For
                // example, /work/tool/out gives /work/tool/bin. A null parent yields just "bin", a
                // relative path.
                var parentBinDir = Path.Combine(Path.GetDirectoryName(currentDir) ?? "", "bin");
                var parentBinExists = Directory.Exists(parentBinDir);
                var parentBinDuration = DateTime.Now - parentBinStart;
                
                _logger.LogInformation("    父 bin 目录: {ParentBin}, 存在: {Exists}, 耗时: {Duration}ms", 
                    parentBinDir, parentBinExists, parentBinDuration.TotalMilliseconds);
                
                if (parentBinExists)
                {
                    var parentBinFileStart = DateTime.Now;
                    assemblyPath = Path.Combine(parentBinDir, assemblyName);
                    var existsInParentBin = File.Exists(assemblyPath);
                    var parentBinFileDuration = DateTime.Now - parentBinFileStart;
                    
                    _logger.LogInformation("    检查父目录路径: {Path}, 存在: {Exists}, 耗时: {Duration}ms", 
                        assemblyPath, existsInParentBin, parentBinFileDuration.TotalMilliseconds);
                    
                    if (existsInParentBin)
                    {
                        _logger.LogInformation("    ✓ 在父目录找到枚举程序集: {AssemblyPath}", assemblyPath);
                        return assemblyPath;
                    }
                }

                // 在解决方案根目录下搜索
                _logger.LogInformation("    步骤 3: 在解决方案中搜索...");
                var solutionRootStart = DateTime.Now;
                // Throws if no root is found; the catch at the end turns that into an empty
                // result.
                var solutionRoot = GetSolutionRootDirectory();
                var solutionRootDuration = DateTime.Now - solutionRootStart;
                
                _logger.LogInformation("    解决方案根目录: {SolutionRoot}, 获取耗时: {Duration}ms", 
                    solutionRoot, solutionRootDuration.TotalMilliseconds);

                _logger.LogWarning("    ⚠️ 即将执行全目录搜索，这可能很慢...");
                var searchStart = DateTime.Now;
                // Searches recursively through the whole solution tree and keeps the first path
                // containing "bin" anywhere in it. Which build output is chosen when several
                // contain the file depends on enumeration order.
                var foundAssembly = Directory.GetFiles(solutionRoot, assemblyName, SearchOption.AllDirectories)
                    .Where(f => f.Contains("bin"))
                    .FirstOrDefault();
                var searchDuration = DateTime.Now - searchStart;
                
                _logger.LogInformation("    全目录搜索完成，耗时: {Duration}ms, 找到文件: {Found}", 
                    searchDuration.TotalMilliseconds, !string.IsNullOrEmpty(foundAssembly));

                if (!string.IsNullOrEmpty(foundAssembly))
                {
                    _logger.LogInformation("    ✓ 在解决方案中找到枚举程序集: {AssemblyPath}", foundAssembly);
                    return foundAssembly;
                }

                _logger.LogWarning("    ✗ 未找到 {AssemblyName} 程序集", assemblyName);
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Access errors during the recursive search, and failures in the root lookup, all
                // end here as "not found".
                _logger.LogError(ex, "查找枚举程序集时发生错误");
                return string.Empty;
            }
        }

        /// <summary>
        /// 验证枚举资源目录
        /// </summary>
        /// <returns>目录是否有效</returns>
        private bool ValidateEnumResourceDirectory()
        {
            // Returns true when the resource directory exists or could be created, and false on
            // any problem, including failure to find the solution root.
            try
            {
                var solutionRoot = GetSolutionRootDirectory();
                // This uses the same root-plus-ResourceDirectory combination as
                // GetResourceFilePath, so the folder checked here is the one the files are written
                // into.
                var targetDir = Path.Combine(solutionRoot, _configuration.ResourceDirectory);

                if (!Directory.Exists(targetDir))
                {
                    // 尝试创建目录
                    var parentDir = Path.GetDirectoryName(targetDir);
                    // Creation is attempted only when the immediate parent already exists. For
                    // example, Resources/Enums is created only if Resources is present; otherwise
                    // the method returns false.
                    if (!string.IsNullOrEmpty(parentDir) && Directory.Exists(parentDir))
                    {
                        Directory.CreateDirectory(targetDir);
                        _logger.LogInformation("创建枚举资源目录: {Directory}", targetDir);
                        return true;
                    }
                    else
                    {
                        _logger.LogWarning("枚举资源目录的父目录不存在: {ParentDir}", parentDir);
                        return false;
                    }
                }

                // An existing directory is accepted without checking whether it can be written to.
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "验证枚举资源目录时发生错误");
                // Exceptions, including a missing solution root or a failure in CreateDirectory,
                // become a false result, and the callers report that as an error.
                return false;
            }
        }
    }
}
