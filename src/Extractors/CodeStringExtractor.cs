/*
 * Finds Chinese text in source files by running configured regular expressions over each file, and
 * turns every hit into a LocalizationItem. ExtractAsync uses either the configured ScanDirectories
 * or a list discovered from the first ancestor of this assembly's directory whose name contains
 * src. Each directory is scanned recursively through ExtractFromDirectoryAsync, GetCSharpFiles,
 * ExtractFromFileAsync and ExtractPattern. Failures are logged and swallowed at the directory,
 * file and pattern levels, so the result holds whatever was gathered. Items are not deduplicated:
 * the same text in two places yields two items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RALVAVEX.I18n.Models;
using RALVAVEX.I18n.Interfaces;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;
using System.Reflection;

namespace RALVAVEX.I18n.Extractors
{
    /// <summary>
    /// 代码字符串提取器
    /// 从C#代码文件中自动提取硬编码的中文字符串，包括以下模式：
    /// - ToFailResult 方法调用
    /// - L("中文文本") 本地化方法调用
    /// - Message = "中文信息" 消息属性赋值
    /// - NewException("中文文本") 异常构造函数
    /// </summary>
    public class CodeStringExtractor : ILocalizationExtractor
    {
        private readonly ILogger<CodeStringExtractor> _logger;
        private readonly II18nConfiguration _configuration;

        public CodeStringExtractor(ILogger<CodeStringExtractor> logger, II18nConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;
        }

        public async Task<IEnumerable<LocalizationItem>> ExtractAsync()
        {
            var allItems = new List<LocalizationItem>();
            var scanDirectories = GetScanDirectories();
            // Paths are made absolute and stripped of trailing separators so they compare equal to
            // DirectoryInfo.FullName in IsInsideScanDirectory. The set's default comparer is
            // case-sensitive.
            var scanDirectorySet = new HashSet<string>(scanDirectories.Select(d => Path.TrimEndingDirectorySeparator(Path.GetFullPath(d))));

            _logger.LogInformation("准备扫描 {Count} 个目录", scanDirectories.Count());
            
            int directoryIndex = 0;
            foreach (var directory in scanDirectories)
            {
                // The index also counts skipped directories, so the logged progress reaches the
                // total even when most entries are skipped.
                directoryIndex++;
                // 每个目录都递归扫描，已被另一个扫描目录包含的目录跳过，避免重复提取
                if (IsInsideScanDirectory(directory, scanDirectorySet))
                {
                    _logger.LogDebug("跳过已包含在其他扫描目录中的目录: {Directory}", directory);
                    continue;
                }
                _logger.LogInformation("正在扫描目录 {Index}/{Total}: {Directory}", directoryIndex, scanDirectories.Count(), directory);
                
                // A missing directory is only logged, and the remaining directories are still
                // scanned.
                if (Directory.Exists(directory))
                {
                    var items = await ExtractFromDirectoryAsync(directory);
                    allItems.AddRange(items);
                    _logger.LogInformation("扫描目录 {Directory}，找到 {Count} 个本地化项", directory, items.Count());
                }
                else
                {
                    _logger.LogWarning("扫描目录不存在: {Directory}", directory);
                }
            }

            return allItems;
        }

        /// <summary>
        /// 判断目录是否位于另一个扫描目录之下
        /// </summary>
        private static bool IsInsideScanDirectory(string directory, HashSet<string> scanDirectorySet)
        {
            // The walk starts at the parent, so a directory never matches itself, and a path
            // listed twice is scanned twice. Example: with /repo/src and /repo/src/App listed,
            // /repo/src/App finds /repo/src on its first step and is skipped.
            for (var parent = Directory.GetParent(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory))); parent != null; parent = parent.Parent)
            {
                if (scanDirectorySet.Contains(parent.FullName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 获取要扫描的目录列表（未配置时动态发现）
        /// </summary>
        private IEnumerable<string> GetScanDirectories()
        {
            // 如果配置中指定了扫描目录，优先使用配置
            if (_configuration.ScanDirectories?.Any() == true)
            {
                // Configured paths are returned as given. Relative ones resolve against the
                // process's current directory.
                return _configuration.ScanDirectories;
            }

            // 动态发现当前项目根目录下的所有文件夹
            return GetCurrentProjectDirectories();
        }

        /// <summary>
        /// 动态获取当前项目的根目录和子目录
        /// </summary>
        private IEnumerable<string> GetCurrentProjectDirectories()
        {
            // 添加详细的调试信息
            _logger.LogInformation("=== 调试信息 ===");
            _logger.LogInformation("GetExecutingAssembly().Location: {Location}", Assembly.GetExecutingAssembly().Location);
            _logger.LogInformation("GetCallingAssembly().Location: {Location}", Assembly.GetCallingAssembly().Location);
            _logger.LogInformation("GetEntryAssembly().Location: {Location}", Assembly.GetEntryAssembly()?.Location ?? "null");
            _logger.LogInformation("AppContext.BaseDirectory: {BaseDirectory}", AppContext.BaseDirectory);
            _logger.LogInformation("Environment.CurrentDirectory: {CurrentDirectory}", Environment.CurrentDirectory);
            _logger.LogInformation("Directory.GetCurrentDirectory(): {CurrentDirectory}", Directory.GetCurrentDirectory());
            
            try
            {
                // 获取当前程序集的位置，用于确定项目根目录
                var currentAssemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                
                // Each failure path here returns the working directory as the only scan directory.
                // This covers a missing assembly directory, no src ancestor, or an exception while
                // listing.
                if (string.IsNullOrEmpty(currentAssemblyLocation))
                {
                    _logger.LogWarning("无法获取当前程序集目录");
                    return new[] { Directory.GetCurrentDirectory() };
                }

                // 向上查找项目根目录（名称包含 src 的目录）
                var projectRoot = FindProjectRoot(currentAssemblyLocation);
                
                if (string.IsNullOrEmpty(projectRoot))
                {
                    _logger.LogWarning("无法找到项目根目录，使用当前目录");
                    return new[] { Directory.GetCurrentDirectory() };
                }

                _logger.LogInformation("项目根目录: {ProjectRoot}", projectRoot);

                // 动态发现项目根目录下的所有文件夹
                _logger.LogInformation("开始扫描子目录...");
                // Every nested directory is listed, and projectRoot is appended below. Because
                // ExtractAsync skips directories that lie under another listed one, only the root
                // itself is scanned, recursively. The subdirectories affect only the logged counts
                // and the skipping.
                var allDirectories = Directory.GetDirectories(projectRoot, "*", SearchOption.AllDirectories);
                _logger.LogInformation("找到 {Count} 个子目录，开始过滤...", allDirectories.Length);
                
                // 过滤掉系统目录和不需要扫描的目录
                var filteredDirectories = allDirectories
                    .Where(dir => 
                    {
                        // IsExcludedDirectory looks only at the last path segment, so a child such
                        // as bin/x64 is kept here even though bin is excluded.
                        var excluded = IsExcludedDirectory(dir);
                        if (excluded)
                        {
                            _logger.LogDebug("排除目录: {Directory}", dir);
                        }
                        return !excluded;
                    })
                    .Concat(new[] { projectRoot }) // 包含根目录本身
                    .ToList();

                _logger.LogInformation("过滤后剩余 {Count} 个目录", filteredDirectories.Count);
                
                foreach (var dir in filteredDirectories.Take(5)) // 只显示前5个目录
                {
                    _logger.LogInformation("发现目录: {Directory}", dir);
                }

                if (filteredDirectories.Count > 5)
                {
                    _logger.LogInformation("... 还有 {Count} 个目录", filteredDirectories.Count - 5);
                }

                return filteredDirectories;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取项目目录时发生错误");
                return new[] { Directory.GetCurrentDirectory() };
            }
        }

        /// <summary>
        /// 向上查找项目根目录
        /// </summary>
        private string? FindProjectRoot(string startDirectory)
        {
            var current = new DirectoryInfo(startDirectory);

            // The start directory is checked first, then each ancestor. The test is a
            // case-insensitive substring match, so Src or mysrc also qualify. Example: from
            // /repo/src/App/bin/Debug the walk tests Debug, bin and App, then returns /repo/src.
            while (current != null)
            {
                // 检查当前目录名是否包含项目标识符
                if (current.Name.Contains("src", StringComparison.OrdinalIgnoreCase)) // 名称包含 src
                {
                    return current.FullName;
                }

                current = current.Parent;
            }

            return null;
        }

        /// <summary>
        /// 判断是否为需要排除的目录
        /// </summary>
        private bool IsExcludedDirectory(string directory)
        {
            // The leaf name is lowercased before the lookup, so BIN and Bin are excluded just like
            // bin.
            var dirName = Path.GetFileName(directory).ToLowerInvariant();
            
            // 排除常见的非源代码目录
            var excludedNames = new[]
            {
                "bin", "obj", ".git", ".vs", ".vscode", "node_modules",
                "packages", ".nuget", "debug", "release", "publish"
            };

            return excludedNames.Contains(dirName);
        }

        /// <summary>
        /// 从指定目录提取本地化项
        /// </summary>
        /// <param name="directory">目录路径</param>
        /// <returns>提取的本地化项列表</returns>
        public async Task<IEnumerable<LocalizationItem>> ExtractFromDirectoryAsync(string directory)
        {
            var items = new List<LocalizationItem>();

            try
            {
                _logger.LogDebug("开始扫描目录: {Directory}", directory);

                // The files come from the whole subtree, so this one call covers every nested
                // directory.
                var files = GetCSharpFiles(directory);
                _logger.LogInformation("在目录 {Directory} 中找到 {Count} 个 C# 文件", directory, files.Count());
                
                int fileIndex = 0;
                foreach (var file in files)
                {
                    fileIndex++;
                    _logger.LogDebug("处理文件 {Index}/{Total}: {File}", fileIndex, files.Count(), file);
                    var fileItems = await ExtractFromFileAsync(file);
                    items.AddRange(fileItems);
                }

                _logger.LogDebug("目录 {Directory} 扫描完成，共提取 {Count} 个项目", directory, items.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "提取目录 {Directory} 时发生错误", directory);
            }

            return items;
        }

        /// <summary>
        /// 从指定文件提取本地化项
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <returns>提取的本地化项列表</returns>
        private async Task<IEnumerable<LocalizationItem>> ExtractFromFileAsync(string filePath)
        {
            var items = new List<LocalizationItem>();

            try
            {
                // The whole file is read, because the patterns run over the full text and match
                // positions are later turned into line numbers.
                var content = await File.ReadAllTextAsync(filePath);
                var lines = content.Split('\n');

                // 使用配置中的模式进行正则匹配
                // 顺序与 II18nConfiguration.ExtractionPatterns 和 ExtractionPattern 枚举一致
                var patterns = _configuration.ExtractionPatterns;
                var patternTypes = new[]
                {
                    ExtractionPattern.ToFailResultBasic,
                    ExtractionPattern.ToFailResultFormatted,
                    ExtractionPattern.Localizer,
                    ExtractionPattern.OtherLocalizer,
                    ExtractionPattern.MsgPropertyInit,
                    ExtractionPattern.MsgPropertyAssignment,
                    ExtractionPattern.OtherMessageProperty,
                    ExtractionPattern.ExceptionConstructor
                };

                // Patterns and types are paired by index, and the loop stops at the shorter array.
                // With six configured patterns only the first six types run, and patterns past the
                // eighth are ignored. Each pattern scans the file independently, so text matched
                // by two patterns becomes two items.
                for (int i = 0; i < patterns.Length && i < patternTypes.Length; i++)
                {
                    ExtractPattern(items, content, lines, filePath, patterns[i], patternTypes[i]);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "处理文件 {FilePath} 时发生错误", filePath);
            }

            return items;
        }

        /// <summary>
        /// 提取特定模式
        /// </summary>
        private void ExtractPattern(List<LocalizationItem> items, string content, string[] lines,
            string filePath, string pattern, ExtractionPattern extractionPattern)
        {
            try
            {
                // The regex is rebuilt for every file and pattern. Multiline makes ^ and $ match
                // at each line's start and end. An invalid pattern throws here and is logged, and
                // the other patterns still run.
                var regex = new Regex(pattern, RegexOptions.Multiline);
                var matches = regex.Matches(content);

                foreach (Match match in matches)
                {
                    // 查找包含中文的分组
                    string? extractedText = null;
                    // Group 0, the whole match, is skipped. The first capture group that contains
                    // a Chinese character wins, and a match without one is dropped. Example:
                    // groups "code" and "保存失败" yield "保存失败".
                    for (int i = 1; i < match.Groups.Count; i++)
                    {
                        var groupValue = match.Groups[i].Value;
                        if (ContainsChinese(groupValue))
                        {
                            extractedText = groupValue;
                            break;
                        }
                    }

                    if (!string.IsNullOrEmpty(extractedText))
                    {
                        // Line numbers are 1-based and taken from the match start, so a match
                        // spanning several lines reports its first line.
                        var lineNumber = GetLineNumber(content, match.Index);
                        var item = new LocalizationItem
                        {
                            Key = extractedText,
                            Value = extractedText, // 值使用 key (代码原文)
                            SourceFile = filePath,
                            LineNumber = lineNumber,
                            Pattern = extractionPattern,
                            Comment = $"从 {Path.GetFileName(filePath)} 第 {lineNumber} 行提取"
                        };

                        items.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "提取模式 {Pattern} 时发生错误", pattern);
            }
        }

        /// <summary>
        /// 检查文本是否包含中文字符
        /// </summary>
        private static bool ContainsChinese(string text)
        {
            // True when at least one character lies between U+4E00 and U+9FA5. Text made only of
            // Chinese punctuation or Latin letters gives false.
            return Regex.IsMatch(text, @"[\u4e00-\u9fa5]");
        }

        /// <summary>
        /// 获取行号
        /// </summary>
        private static int GetLineNumber(string content, int index)
        {
            // Counts the newlines before the index and adds one. An index at the start of the
            // third line sees two newlines and gives 3. Each call walks the content from the
            // beginning.
            return content.Take(index).Count(c => c == '\n') + 1;
        }

        /// <summary>
        /// 获取目录中的 C# 文件
        /// </summary>
        private IEnumerable<string> GetCSharpFiles(string directory)
        {
            var files = new List<string>();

            try
            {
                // Each configured extension is searched recursively. An exception ends the loop,
                // but files already found for earlier extensions are kept.
                foreach (var extension in Configuration.I18nDefaults.SupportedFileExtensions)
                {
                    var pattern = "*" + extension;
                    var foundFiles = Directory.GetFiles(directory, pattern, SearchOption.AllDirectories)
                        .Where(f => !IsExcludedPath(f));
                    files.AddRange(foundFiles);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取目录 {Directory} 中的 C# 文件时发生错误", directory);
            }

            return files;
        }

        /// <summary>
        /// 检查路径是否需要排除
        /// </summary>
        private static bool IsExcludedPath(string filePath)
        {
            // Every segment of the full path is checked case-insensitively, including segments
            // above the scan directory. A file is therefore dropped if any folder on its path has
            // an excluded name.
            return filePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                          .Any(part => Configuration.I18nDefaults.ExcludedDirectories.Contains(part, StringComparer.OrdinalIgnoreCase));
        }
    }
}
