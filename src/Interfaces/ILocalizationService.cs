using RALVAVEX.I18n.Models;

namespace RALVAVEX.I18n.Interfaces
{
    /// <summary>
    /// 本地化核心服务
    /// </summary>
    public interface ILocalizationService
    {
        /// <summary>
        /// 提取代码中的字符串并处理
        /// </summary>
        Task<ScanResult> ExtractAndTranslateCodeStringsAsync();

        /// <summary>
        /// 处理枚举多语言
        /// </summary>
        Task<ScanResult> ProcessEnumLanguagesAsync();

        /// <summary>
        /// 处理指定代码的枚举多语言
        /// </summary>
        /// <param name="codes">枚举代码，多个值用逗号分隔</param>
        Task<ScanResult> ProcessEnumLanguagesByCodesAsync(string codes);

        /// <summary>
        /// 生成完整处理报告
        /// </summary>
        Task<ProcessingReport> GenerateFullReportAsync();

        /// <summary>
        /// 获取支持的语言列表
        /// </summary>
        IEnumerable<LanguageInfo> GetSupportedLanguages();
    }
}
