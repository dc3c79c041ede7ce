// 替代件：外部 RALVAVEX.Utility 程序集未随本项目发布，此处仅按调用方（EnumProcessor）所用成员提供可用实现。
namespace RALVAVEX.Utility
{
    /// <summary>
    /// 标记需要生成多语言资源的枚举
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class EnumLanguageAttribute : Attribute
    {
        /// <param name="code">枚举代码，为空时使用枚举类型名</param>
        public EnumLanguageAttribute(string code = "")
        {
            Code = code;
        }

        /// <summary>
        /// 枚举代码 (如Manufacturer)
        /// </summary>
        public string Code { get; set; }
    }
}
