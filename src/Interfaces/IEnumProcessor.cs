using RALVAVEX.I18n.Models;

namespace RALVAVEX.I18n.Interfaces
{
    /// <summary>
    /// 枚举处理器
    /// </summary>
    public interface IEnumProcessor
    {
        /// <summary>
        /// 处理所有枚举
        /// </summary>
        Task<ScanResult> ProcessEnumsAsync();

        /// <summary>
        /// 根据指定的枚举代码进行处理
        /// </summary>
        /// <param name="codes">枚举代码列表，用英文逗号分隔</param>
        Task<ScanResult> ProcessEnumsByCodesAsync(string codes);

        /// <summary>
        /// 获取枚举信息列表
        /// </summary>
        Task<IEnumerable<EnumInfo>> GetEnumInfosAsync();
    }
}
