using RALVAVEX.I18n.Models;

namespace RALVAVEX.I18n.Interfaces
{
    /// <summary>
    /// 本地化字符串提取器
    /// </summary>
    public interface ILocalizationExtractor
    {
        /// <summary>
        /// 从所有扫描目录提取本地化项
        /// </summary>
        Task<IEnumerable<LocalizationItem>> ExtractAsync();

        /// <summary>
        /// 从指定目录提取本地化项
        /// </summary>
        Task<IEnumerable<LocalizationItem>> ExtractFromDirectoryAsync(string directory);
    }
}
