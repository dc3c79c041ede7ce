using RALVAVEX.I18n.Models;

namespace RALVAVEX.I18n.Interfaces
{
    /// <summary>
    /// 报告生成器
    /// </summary>
    public interface IReportGenerator
    {
        /// <summary>
        /// 生成处理报告
        /// </summary>
        Task<ProcessingReport> GenerateReportAsync(ScanResult result);

        /// <summary>
        /// 保存报告到文件
        /// </summary>
        Task<bool> SaveReportAsync(ProcessingReport report, string filePath);
    }
}
