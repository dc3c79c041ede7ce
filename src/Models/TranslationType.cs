namespace RALVAVEX.I18n.Models
{
    /// <summary>
    /// 翻译类型
    /// </summary>
    public enum TranslationType
    {
        /// <summary>
        /// 枚举值
        /// </summary>
        Enum,

        /// <summary>
        /// 系统提示信息
        /// </summary>
        ErrorMessage,

        /// <summary>
        /// 界面文本
        /// </summary>
        UIText,

        /// <summary>
        /// 通用
        /// </summary>
        General
    }
}
