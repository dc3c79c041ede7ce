namespace RALVAVEX.I18n.Models
{
    /// <summary>
    /// 提取模式，顺序与 II18nConfiguration.ExtractionPatterns 一致
    /// </summary>
    public enum ExtractionPattern
    {
        /// <summary>
        /// ToFailResult 普通字符串
        /// </summary>
        ToFailResultBasic,

        /// <summary>
        /// ToFailResult 格式化字符串
        /// </summary>
        ToFailResultFormatted,

        /// <summary>
        /// L("中文") 本地化方法调用
        /// </summary>
        Localizer,

        /// <summary>
        /// 其他本地化器调用
        /// </summary>
        OtherLocalizer,

        /// <summary>
        /// 对象初始化器中的 Msg/Message 属性
        /// </summary>
        MsgPropertyInit,

        /// <summary>
        /// Msg/Message 属性赋值
        /// </summary>
        MsgPropertyAssignment,

        /// <summary>
        /// 其他消息属性
        /// </summary>
        OtherMessageProperty,

        /// <summary>
        /// 异常构造函数
        /// </summary>
        ExceptionConstructor
    }
}
