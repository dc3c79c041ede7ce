// 替代件：外部 RALVAVEX.Utility 程序集未随本项目发布，此处仅按调用方（EnumProcessor）所用成员提供可用实现。
// 命名空间拼写与调用方保持一致。
namespace RALVAVEX.Utility.Extenisons
{
    /// <summary>
    /// 字符串与字符串列表扩展方法
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// 字符串是否有值（非 null、非空白）
        /// </summary>
        public static bool HasValue(this string? value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// 按分隔符拆分为去除首尾空白的列表
        /// </summary>
        /// <param name="value">源字符串，如 "OrderStatus, PayType"</param>
        /// <param name="separator">分隔符</param>
        /// <param name="keepEmpty">是否保留空项；为 false 时只含分隔符的字符串得到空列表</param>
        public static List<string> StringToList(this string? value, char separator, bool keepEmpty)
        {
            if (value == null)
            {
                return new List<string>();
            }

            return value.Split(separator)
                .Select(item => item.Trim())
                .Where(item => keepEmpty || item.Length > 0)
                .ToList();
        }

        /// <summary>
        /// 列表中是否包含指定值（忽略大小写）
        /// </summary>
        /// <param name="list">列表</param>
        /// <param name="value">要查找的值</param>
        /// <param name="partialMatch">为 true 时只要某项包含该值即算匹配，为 false 时要求整项相等</param>
        public static bool ContainsIgnoreCase(this List<string> list, string value, bool partialMatch)
        {
            return list.Any(item => partialMatch
                ? item.Contains(value, StringComparison.OrdinalIgnoreCase)
                : string.Equals(item, value, StringComparison.OrdinalIgnoreCase));
        }
    }
}
