/*
 * Gives Chinese display names for a fixed set of culture codes, matched case-insensitively, and
 * picks out Chinese codes by their zh prefix.
 */
namespace RALVAVEX.I18n.Configuration
{
    /// <summary>
    /// 语言配置
    /// </summary>
    public static class LanguageConfig
    {
        private static readonly Dictionary<string, string> LanguageNames = new(StringComparer.OrdinalIgnoreCase)
        {
            ["zh-CN"] = "简体中文",
            ["zh-TW"] = "繁体中文",
            ["en-US"] = "英语",
            ["de-DE"] = "德语",
            ["fr-FR"] = "法语"
        };

        /// <summary>
        /// 是否为中文语言（zh 开头）
        /// </summary>
        public static bool IsChinese(string code)
        {
            // zh-TW and ZH-HK both count.
            return code.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 获取语言的中文名称，未知代码返回代码本身
        /// </summary>
        public static string GetLanguageName(string code)
        {
            // An unlisted code such as xx-YY comes back unchanged as its own name.
            return LanguageNames.TryGetValue(code, out var name) ? name : code;
        }
    }
}
