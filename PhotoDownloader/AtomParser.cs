/*
 * Reads the entry elements of an Atom feed document one at a time and turns each usable entry into
 * a PhotoDownloadSpec with its id, title, image address and issued time. The constructor places a
 * cursor on the first entry under the feed root. NextPhoto advances that cursor through NextEntry
 * and skips entries that lack content or a resolvable image. The image address comes from loading
 * the content into an MSHTML document and reading anchors and img elements. Relative addresses are
 * resolved against the content element's xml:base.
 */
using System;
using System.Xml;
using mshtml;
using System.Diagnostics;
using System.Globalization;

namespace PhotoDownloader
{
	public class AtomParser
	{
		public AtomParser(XmlDocument doc)
		{
			// The atom prefix is registered because XPath has no default namespace, so unprefixed
			// names would match only elements in no namespace.
			_nsMgr = new XmlNamespaceManager(new NameTable());
			_nsMgr.AddNamespace("xml", XML_NAMESPACE);
			_nsMgr.AddNamespace(ATOM_NAMESPACE_PREFIX, ATOM_NAMESPACE);
			_doc = doc;
			// Null when the root is not an atom feed or has no entry, which makes the first
			// NextPhoto call return null.
			_entryEl = _doc.SelectSingleNode("/" + ATOM_NAMESPACE_PREFIX + ":feed/" + ATOM_NAMESPACE_PREFIX + ":entry",
				_nsMgr) as XmlElement;
		}

		/// <summary>
		/// Skips text, whitespace and comment siblings and returns the next element sibling, or
		/// null at the end or for null input.
		/// </summary>
		private static XmlElement NextElement(XmlNode node)
		{
			if (node == null)
				return null;
			do
			{
				node = node.NextSibling;
			}
			while (node != null && !(node is XmlElement));
			return node as XmlElement;
		}

		/// <summary>
		/// Hands out the current entry and moves the cursor to the next sibling named entry in the
		/// Atom namespace, so each entry is returned once. Once the cursor passes the last entry,
		/// every call returns null.
		/// </summary>
		private XmlElement NextEntry()
		{
			if (_entryEl == null)
				return null;
			XmlElement ret = _entryEl;
			do
			{
				_entryEl = NextElement(_entryEl);
			}
			while (_entryEl != null
				&& (_entryEl.NamespaceURI != ATOM_NAMESPACE || _entryEl.LocalName != "entry"));
			return ret;
		}

		/// <summary>
		/// Returns null when no more photos are found
		/// </summary>
		public PhotoDownloadSpec NextPhoto()
		{
			XmlElement entryEl;
			// A skipped entry does not end the scan; the loop stops only when an entry yields a
			// photo or the entries run out.
			for (;;)
			{
				entryEl = NextEntry();
				if (entryEl == null)
					return null;
				string photoId = InnerText(
					entryEl.SelectSingleNode(ATOM_NAMESPACE_PREFIX + ":id", _nsMgr) as XmlElement);
				string title = InnerContent(
					entryEl.SelectSingleNode(ATOM_NAMESPACE_PREFIX + ":title", _nsMgr) as XmlElement);
				XmlElement contentNode = entryEl.SelectSingleNode(ATOM_NAMESPACE_PREFIX + ":content", _nsMgr)
					as XmlElement;
				string content = InnerContent(contentNode);
				if (content == null)
				{
					// Trace.Fail reports to the trace listeners, and the entry is then skipped
					// rather than ending the loop.
					Trace.Fail("No content found");
					continue;
				}

				Uri contentUri = null;
				if (contentNode.HasAttribute("base", XML_NAMESPACE))
					contentUri = new Uri(contentNode.GetAttribute("base", XML_NAMESPACE), UriKind.RelativeOrAbsolute);

				string firstImage = ExtractFirstImage(content);
				if (firstImage == null)
					continue;
				Uri imageUri = new Uri(firstImage, UriKind.RelativeOrAbsolute);
				if (!imageUri.IsAbsoluteUri)
				{
					if (contentUri == null || !contentUri.IsAbsoluteUri)
						continue;
					imageUri = new Uri(contentUri, firstImage);
				}

				string issued = InnerText(entryEl.SelectSingleNode(ATOM_NAMESPACE_PREFIX + ":issued", _nsMgr)
					as XmlElement);
				// Stays DateTime.MinValue when issued is missing or matches neither format;
				// "2005-03-01T10:00:00-08:00" becomes 18:00 UTC.
				DateTime timestamp = DateTime.MinValue;
				if (issued != null)
					DateTime.TryParseExact(issued, DATE_FORMATS, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out timestamp);
				
				return new PhotoDownloadSpec(photoId, imageUri, title, null, timestamp);
			}
		}

		/// <summary>
		/// Prefers the href of the first anchor that wraps an img and falls back to the first
		/// non-empty img src. Returns null when neither exists.
		/// </summary>
		private string ExtractFirstImage(string content)
		{
			IHTMLDocument3 doc = new HTMLDocumentClass();
			((IHTMLDocument2)doc).write(content);
			foreach(IHTMLAnchorElement a in doc.getElementsByTagName("a"))
			{
				string href = a.href;
				if (href == null || href.Length == 0)
					continue;
				IHTMLElement2 el2 = (IHTMLElement2)a;
				IHTMLElementCollection imgElements = el2.getElementsByTagName("img");
				if (imgElements != null && imgElements.length > 0)
					return href;
			}
			foreach (IHTMLImgElement img in doc.getElementsByTagName("img"))
			{
				string src = img.src;
				if (src != null && src.Length > 0)
					return src;
			}
			return null;
		}

		/// <summary>
		/// A type of xhtml or an XML media type keeps the markup through InnerXml. A missing type
		/// gives an empty string, which falls to the default branch and takes InnerText, as text
		/// and html do.
		/// </summary>
		private static string InnerContent(XmlElement el)
		{
			if (el == null)
				return null;
			bool doSubTree = false;
			string type = el.GetAttribute("type");
			switch (type)
			{
				case "xhtml":
					doSubTree = true;
					break;
				case "text":
				case "html":
					doSubTree = false;
					break;
				default:
					doSubTree = type.EndsWith("/xml") || type.EndsWith("+xml");
					break;
			}
			return Trim(doSubTree ? el.InnerXml : el.InnerText);
		}

		private static string InnerText(XmlElement el)
		{
			if (el == null)
				return null;
			return Trim(el.InnerText);
		}

		/// <summary>
		/// The first format accepts an offset such as +02:00; the second accepts a trailing Z.
		/// </summary>
		private static readonly string[] DATE_FORMATS = new string[] { "yyyy-MM-ddTHH:mm:sszzz", "yyyy-MM-ddTHH:mm:ssZ" };

		/// <summary>
		/// Maps empty and whitespace-only text to null, so callers test only for null.
		/// </summary>
		private static string Trim(string s)
		{
			if (s == null)
				return null;
			s = s.Trim();
			if (s.Length == 0)
				return null;
			return s;
		}

		private const string XML_NAMESPACE = "http://www.w3.org/XML/1998/namespace";
		private const string ATOM_NAMESPACE = "http://purl.org/atom/ns#";
		private const string ATOM_NAMESPACE_PREFIX = "atom";

		private XmlDocument _doc;
		private XmlElement _entryEl;
		private XmlNamespaceManager _nsMgr;
	}
}
