// Stand-in for the MSHTML interop (Internet Explorer's HTML engine, COM only). It holds only what
// AtomParser uses and hands the parsing on to HtmlAgilityPack. href and src give the attribute as
// written, entities decoded; a relative link stays relative.
using System.Collections;
using System.Collections.Generic;
using HtmlAgilityPack;

namespace mshtml
{
  public interface IHTMLDocument2
  {
    void write(string html);
  }

  public interface IHTMLDocument3
  {
    IHTMLElementCollection getElementsByTagName(string tagName);
  }

  public interface IHTMLElement2
  {
    IHTMLElementCollection getElementsByTagName(string tagName);
  }

  public interface IHTMLElementCollection : IEnumerable
  {
    int length { get; }
  }

  public interface IHTMLAnchorElement
  {
    string href { get; }
  }

  public interface IHTMLImgElement
  {
    string src { get; }
  }

  public class HTMLElement : IHTMLElement2, IHTMLAnchorElement, IHTMLImgElement
  {
    protected HtmlNode node;

    public HTMLElement(HtmlNode node)
    {
      this.node = node;
    }

    public IHTMLElementCollection getElementsByTagName(string tagName)
    {
      return new HTMLElementCollection(new List<HtmlNode>(node.Descendants(tagName.ToLowerInvariant())));
    }

    public string href
    {
      get { return HtmlEntity.DeEntitize(node.GetAttributeValue("href", null)); }
    }

    public string src
    {
      get { return HtmlEntity.DeEntitize(node.GetAttributeValue("src", null)); }
    }
  }

  public class HTMLDocumentClass : HTMLElement, IHTMLDocument2, IHTMLDocument3
  {
    public HTMLDocumentClass() : base(null)
    {
    }

    /// <summary>
    /// Each call parses the given text as a whole new document, whereas MSHTML's write appends to
    /// the open document until it is closed.
    /// </summary>
    public void write(string html)
    {
      HtmlDocument doc = new HtmlDocument();
      doc.LoadHtml(html);
      node = doc.DocumentNode;
    }
  }

  class HTMLElementCollection : IHTMLElementCollection
  {
    private readonly List<HtmlNode> nodes;

    public HTMLElementCollection(List<HtmlNode> nodes)
    {
      this.nodes = nodes;
    }

    public int length
    {
      get { return nodes.Count; }
    }

    public IEnumerator GetEnumerator()
    {
      foreach (HtmlNode n in nodes)
        yield return new HTMLElement(n);
    }
  }
}
