/*
 * Turns a ScanResult into a ProcessingReport made of three parts: summary values, detail lines and
 * per-file entry counts. It can also render that report as plain text and write it to a file.
 * GenerateReportAsync fills the report in a fixed order and turns any exception into a detail
 * line, so a partly filled report is still returned. SaveReportAsync creates the target directory,
 * then writes the rendered text, and reports failure as false rather than throwing.
 */
using Microsoft.Extensions.Logging;
using RALVAVEX.I18n.Configuration;
using RALVAVEX.I18n.Interfaces;
using RALVAVEX.I18n.Models;

namespace RALVAVEX.I18n.Services;

/// <summary>
/// 报告生成器实现
/// </summary>
public class ReportGenerator : IReportGenerator
{
    private readonly ILogger<ReportGenerator> _logger;

    public ReportGenerator(ILogger<ReportGenerator> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// 生成处理报告
    /// </summary>
    public async Task<ProcessingReport> GenerateReportAsync(ScanResult result)
    {
        var report = new ProcessingReport
        {
            Title = "RALVAVEX 国际化处理报告",
            GeneratedAt = DateTime.Now
        };

        try
        {
            // 生成摘要信息
            GenerateSummary(report, result);

            // 生成详细信息
            await GenerateDetailsAsync(report, result);

            // 生成文件更新统计
            GenerateFileUpdates(report, result);

            _logger.LogInformation("生成处理报告完成");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "生成报告时发生错误");
            // The report is still returned after a failure, holding whatever the earlier steps had
            // already filled in.
            report.Details.Add($"生成报告时发生错误: {ex.Message}");
        }

        return report;
    }

    /// <summary>
    /// 保存报告到文件
    /// </summary>
    public async Task<bool> SaveReportAsync(ProcessingReport report, string filePath)
    {
        try
        {
            // 确保目录存在
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // 生成报告内容
            var reportContent = GenerateReportContent(report);

            // 保存到文件
            await File.WriteAllTextAsync(filePath, reportContent, System.Text.Encoding.UTF8);

            _logger.LogInformation("报告已保存到: {FilePath}", filePath);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "保存报告失败: {FilePath}", filePath);
            // Save failures are only logged and signalled by false, so the caller decides whether
            // to react.
            return false;
        }
    }

    #region 私有方法

    /// <summary>
    /// 生成摘要信息
    /// </summary>
    private void GenerateSummary(ProcessingReport report, ScanResult result)
    {
        report.Summary["提取字符串数量"] = result.ExtractedCount;
        report.Summary["翻译字符串数量"] = result.TranslatedCount;
        report.Summary["更新文件数量"] = result.UpdatedFiles.Count;
        report.Summary["处理语言数量"] = result.ProcessedLanguages.Count;
        // hh is the hours component only, so whole days are dropped. For example, 1 h 2 min 3.456
        // s renders as 01:02:03.456.
        report.Summary["处理时间"] = result.ProcessingTime.ToString(@"hh\:mm\:ss\.fff");
        report.Summary["错误数量"] = result.Errors.Count;
        // Any recorded error marks the run as partly failed, even an error from a missing service
        // before any work was done.
        report.Summary["处理状态"] = result.Errors.Count == 0 ? "成功" : "部分失败";
    }

    /// <summary>
    /// 生成详细信息
    /// </summary>
    private Task GenerateDetailsAsync(ProcessingReport report, ScanResult result)
    {
        report.Details.Add("=== 处理详情 ===");
        // The start time is derived by subtracting the duration from the moment the report is
        // built, not recorded during the run. For example, a 5-second run built at 10:00:05 shows
        // 10:00:00.
        report.Details.Add($"开始时间: {DateTime.Now - result.ProcessingTime:yyyy-MM-dd HH:mm:ss}");
        report.Details.Add($"结束时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        report.Details.Add($"总耗时: {result.ProcessingTime}");
        report.Details.Add("");

        // 处理的语言列表
        if (result.ProcessedLanguages.Count > 0)
        {
            report.Details.Add("=== 处理的语言 ===");
            foreach (var language in result.ProcessedLanguages)
            {
                report.Details.Add($"- {language}");
            }
            report.Details.Add("");
        }

        // 更新的文件列表
        if (result.UpdatedFiles.Count > 0)
        {
            report.Details.Add("=== 更新的文件 ===");
            foreach (var file in result.UpdatedFiles)
            {
                report.Details.Add($"- {file}");
            }
            report.Details.Add("");
        }

        // 错误信息
        if (result.Errors.Count > 0)
        {
            report.Details.Add("=== 错误信息 ===");
            foreach (var error in result.Errors)
            {
                report.Details.Add($"- {error}");
            }
            report.Details.Add("");
        }

        // 统计信息
        report.Details.Add("=== 统计信息 ===");
        report.Details.Add($"提取的中文字符串: {result.ExtractedCount} 个");
        report.Details.Add($"成功翻译的字符串: {result.TranslatedCount} 个");
        
        if (result.ExtractedCount > 0)
        {
            // TranslatedCount counts entries across all non-Chinese languages, so the rate is
            // taken over the extracted strings times the translated languages.
            var targetLanguageCount = Math.Max(1, result.ProcessedLanguages.Count(l => !LanguageConfig.IsChinese(l)));
            // ExtractedCount includes strings that already existed and were skipped. For example,
            // 200 strings, 2 translated languages and 300 new entries give 300 / (200 × 2) × 100 =
            // 75.0%.
            var translationRate = (double)result.TranslatedCount / (result.ExtractedCount * targetLanguageCount) * 100;
            report.Details.Add($"翻译成功率: {translationRate:F1}%");
        }

        // All work is synchronous; the Task return only fits the awaited call in
        // GenerateReportAsync.
        return Task.CompletedTask;
    }

    /// <summary>
    /// 生成文件更新统计
    /// </summary>
    private void GenerateFileUpdates(ProcessingReport report, ScanResult result)
    {
        foreach (var file in result.UpdatedFiles)
        {
            // Only files that had updates are listed. A file missing from the counts shows 0.
            report.FileUpdates[file] = result.FileUpdateCounts.GetValueOrDefault(file);
        }
    }

    /// <summary>
    /// 生成报告内容
    /// </summary>
    private string GenerateReportContent(ProcessingReport report)
    {
        var content = new System.Text.StringBuilder();

        // 标题
        content.AppendLine("=" + new string('=', report.Title.Length + 2) + "=");
        content.AppendLine($" {report.Title} ");
        content.AppendLine("=" + new string('=', report.Title.Length + 2) + "=");
        content.AppendLine();

        // 生成时间
        content.AppendLine($"生成时间: {report.GeneratedAt:yyyy-MM-dd HH:mm:ss}");
        content.AppendLine();

        // 摘要信息
        content.AppendLine("摘要信息");
        content.AppendLine("--------");
        foreach (var item in report.Summary)
        {
            content.AppendLine($"{item.Key}: {item.Value}");
        }
        content.AppendLine();

        // 详细信息
        foreach (var detail in report.Details)
        {
            content.AppendLine(detail);
        }

        // 文件更新统计
        if (report.FileUpdates.Count > 0)
        {
            content.AppendLine("=== 文件更新统计 ===");
            foreach (var update in report.FileUpdates)
            {
                content.AppendLine($"{update.Key}: {update.Value} 个新增条目");
            }
            content.AppendLine();
        }

        // 结尾
        content.AppendLine("=== 报告结束 ===");
        // This timestamp is read again at render time, so it can differ from GeneratedAt.
        content.AppendLine($"报告生成完成于: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

        return content.ToString();
    }

    #endregion
}
