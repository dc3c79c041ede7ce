// 替代件：ResXResourceReader.NetStandard 包在本环境的 NuGet 源中不可获得，
// 此处仅按调用方（ResourceFileManager、EnumProcessor）所用成员读写真实的 .resx XML。
using System.Globalization;
using System.Xml.Linq;

namespace System.Resources.NetStandard
{
    /// <summary>
    /// 收集资源条目，释放时写出 .resx 文件
    /// </summary>
    public class ResXResourceWriter : IDisposable
    {
        private readonly string _fileName;
        private readonly List<ResXDataNode> _nodes = new();

        public ResXResourceWriter(string fileName)
        {
            _fileName = fileName;
        }

        public void AddResource(ResXDataNode node)
        {
            _nodes.Add(node);
        }

        public void AddResource(string name, object? value)
        {
            _nodes.Add(new ResXDataNode(name, value));
        }

        public void Dispose()
        {
            var root = new XElement("root",
                Header("resmimetype", "text/microsoft-resx"),
                Header("version", "2.0"),
                Header("reader", "System.Resources.ResXResourceReader, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"),
                Header("writer", "System.Resources.ResXResourceWriter, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"));

            foreach (var node in _nodes)
            {
                // Values are written as invariant-culture text with no type attribute, and the
                // header has no XML schema, whereas the real writer records non-string types and
                // embeds the schema.
                var data = new XElement("data",
                    new XAttribute("name", node.Name),
                    new XAttribute(XNamespace.Xml + "space", "preserve"),
                    new XElement("value", Convert.ToString(node.Value, CultureInfo.InvariantCulture) ?? string.Empty));
                if (!string.IsNullOrEmpty(node.Comment))
                {
                    data.Add(new XElement("comment", node.Comment));
                }
                root.Add(data);
            }

            new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(_fileName);
        }

        private static XElement Header(string name, string value)
        {
            return new XElement("resheader", new XAttribute("name", name), new XElement("value", value));
        }
    }
}
