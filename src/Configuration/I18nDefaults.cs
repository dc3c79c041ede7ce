namespace RALVAVEX.I18n.Configuration
{
    /// <summary>
    /// I18n 工具默认值
    /// </summary>
    public static class I18nDefaults
    {
        /// <summary>
        /// 字符串字面量，分组捕获其中的文本
        /// </summary>
        private const string Literal = @"""((?:[^""\\\r\n]|\\.)*)""";

        /// <summary>
        /// 扫描的源文件扩展名
        /// </summary>
        public static readonly string[] SupportedFileExtensions = { ".cs" };

        /// <summary>
        /// 扫描时排除的目录名
        /// </summary>
        public static readonly string[] ExcludedDirectories =
        {
            "bin", "obj", ".git", ".vs", ".vscode", "node_modules", "packages", ".nuget"
        };

        /// <summary>
        /// 默认提取正则，顺序与 ExtractionPattern 枚举一致
        /// </summary>
        public static readonly string[] ExtractionPatterns =
        {
            // ToFailResult("...") 或 "...".ToFailResult()
            @"\bToFailResult\s*\(\s*" + Literal + @"|(?<!\$)" + Literal + @"\s*\.\s*ToFailResult\s*\(",
            // ToFailResult($"...") 或 $"...".ToFailResult()
            @"\bToFailResult\s*\(\s*\$" + Literal + @"|\$" + Literal + @"\s*\.\s*ToFailResult\s*\(",
            // L("...")
            @"\bL\s*\(\s*\$?" + Literal,
            // _localizer["..."] 或 _localizer.GetString("...")
            @"[Ll]ocalizer\s*(?:\[|\.GetString\s*\()\s*\$?" + Literal,
            // new Result { Msg = "..." }
            @"[{,]\s*(?:Msg|Message)\s*=\s*\$?" + Literal,
            // result.Msg = "...";
            @"(?:\.|^[ \t]*)(?:Msg|Message)\s*=\s*\$?" + Literal + @"\s*;",
            // ErrorMessage = "..."
            @"\b\w+(?:Message|Msg)\s*=\s*\$?" + Literal,
            // new BusinessException("...") 或 NewException("...")
            @"(?:\bnew\s+\w*Exception|\bNewException)\s*\(\s*\$?" + Literal
        };
    }
}
