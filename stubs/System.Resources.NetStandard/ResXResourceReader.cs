// 替代件：ResXResourceReader.NetStandard 包在本环境的 NuGet 源中不可获得，
// 此处仅按调用方（ResourceFileManager、EnumProcessor）所用成员读写真实的 .resx XML。
using System.Collections;
using System.Collections.Specialized;
using System.Xml.Linq;

namespace System.Resources.NetStandard
{
    /// <summary>
    /// 读取 .resx 文件中的 data 条目
    /// </summary>
    public class ResXResourceReader : IEnumerable, IDisposable
    {
        private readonly string _fileName;

        public ResXResourceReader(string fileName)
        {
            _fileName = fileName;
        }

        /// <summary>
        /// 为 true 时条目值为 ResXDataNode（含注释），否则为字符串值
        /// </summary>
        public bool UseResXDataNodes { get; set; }

        public IDictionaryEnumerator GetEnumerator()
        {
            var entries = new OrderedDictionary();
            foreach (var data in XDocument.Load(_fileName).Root!.Elements("data"))
            {
                var name = (string?)data.Attribute("name") ?? string.Empty;
                // Values are read as plain text and any type or mimetype attribute is ignored,
                // whereas the real reader rebuilds typed entries as objects.
                var value = data.Element("value")?.Value ?? string.Empty;
                entries[name] = UseResXDataNodes
                    ? new ResXDataNode(name, value) { Comment = data.Element("comment")?.Value ?? string.Empty }
                    : value;
            }

            return entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }
}
