using System.Xml;
using System.Xml.Linq;

namespace Sylavo.Core;

/// <summary>
/// パッケージ内の XML を読む窓口。DTD は禁止、外部参照は解決せず、エンティティ展開・文書サイズ・
/// ネスト深さに上限を設ける。
/// </summary>
public static class SafeXml
{
    /// <summary>共通の読み取り設定（呼び出しごとに新しいインスタンス）。</summary>
    public static XmlReaderSettings CreateSettings() => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        MaxCharactersFromEntities = Limits.XmlMaxCharactersFromEntities,
        MaxCharactersInDocument = Limits.XmlMaxCharactersInDocument,
        IgnoreProcessingInstructions = true,
        IgnoreComments = true,
        CloseInput = false,
    };

    /// <summary>ストリームを XDocument に読み込む。深さが上限を超えれば <see cref="XmlException"/>。</summary>
    public static XDocument Load(Stream stream)
    {
        using var reader = XmlReader.Create(stream, CreateSettings());
        var doc = new XDocument();
        var stack = new Stack<XContainer>();
        XContainer current = doc;
        // Built node by node so that the depth is checked while reading, before a deep tree exists.
        while (reader.Read())
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    if (reader.Depth >= Limits.XmlMaxDepth)
                        throw new XmlException($"XML nesting deeper than {Limits.XmlMaxDepth}");
                    var el = new XElement(XName.Get(reader.LocalName, reader.NamespaceURI));
                    if (reader.MoveToFirstAttribute())
                    {
                        do
                        {
                            // Namespace declarations are carried by the names themselves.
                            if (reader.NamespaceURI != "http://www.w3.org/2000/xmlns/")
                                el.Add(new XAttribute(XName.Get(reader.LocalName, reader.NamespaceURI), reader.Value));
                        } while (reader.MoveToNextAttribute());
                        reader.MoveToElement();
                    }
                    current.Add(el);
                    if (!reader.IsEmptyElement)
                    {
                        stack.Push(current);
                        current = el;
                    }
                    break;
                case XmlNodeType.EndElement:
                    current = stack.Pop();
                    break;
                case XmlNodeType.Text:
                case XmlNodeType.CDATA:
                case XmlNodeType.Whitespace:
                case XmlNodeType.SignificantWhitespace:
                    // Whitespace between elements is kept: OOXML runs such as <w:t xml:space="preserve"> rely on it.
                    if (current is XElement) current.Add(new XText(reader.Value));
                    break;
            }
        }
        return doc;
    }
}
