// 替代件：ResXResourceReader.NetStandard 包在本环境的 NuGet 源中不可获得，
// 此处仅按调用方（ResourceFileManager、EnumProcessor）所用成员读写真实的 .resx XML。
namespace System.Resources.NetStandard
{
    /// <summary>
    /// ResX 资源节点（名称、值与注释）
    /// </summary>
    public class ResXDataNode
    {
        public ResXDataNode(string name, object? value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// 资源名称
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// 资源注释
        /// </summary>
        public string Comment { get; set; } = string.Empty;

        internal object? Value { get; }
    }
}
