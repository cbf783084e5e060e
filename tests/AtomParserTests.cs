/*
 * Checks that AtomParser, given an Atom 0.3 feed loaded into an XmlDocument, returns the feed's
 * entries one NextPhoto call at a time, keeps only those whose content yields an image URI, and
 * then returns null.
 */
using System;
using System.Xml;
using PhotoDownloader;
using Xunit;

public class AtomParserTests
{
	/// <summary>
	/// Six entries probe the cases: no content at all, escaped HTML with a bare image and then a
	/// linked one, a relative xml:base, HTML with no picture, and inline xhtml content.
	/// </summary>
	const string FEED = @"<feed version='0.3' xmlns='http://purl.org/atom/ns#'>
  <title>blog</title>
  <entry><id>no-content</id><title>None</title></entry>
  <entry>
    <id>tag:1</id><title>Linked</title><issued>2006-05-01T10:00:00+02:00</issued>
    <content type='text/html' mode='escaped' xml:base='http://photos.test/blog/'>&lt;img src='bare.jpg'&gt;
      &lt;a href='big/p1.jpg?a=1&amp;amp;b=2'&gt;&lt;img src='small/p1.jpg'&gt;&lt;/a&gt;</content>
  </entry>
  <entry><id>tag:rel</id><title>Relative</title><content type='text/html' mode='escaped' xml:base='blog/'>&lt;img src='p.jpg'&gt;</content></entry>
  <entry><id>tag:2</id><title>Words</title><content type='text/html' mode='escaped'>no picture</content></entry>
  <entry>
    <id>tag:3</id><title>Inline</title><issued>2006-05-02T09:30:00Z</issued>
    <content type='xhtml'><div xmlns='http://www.w3.org/1999/xhtml'><img src='http://photos.test/p3.png'/></div></content>
  </entry>
</feed>";

	[Fact]
	public void NextPhotoYieldsEntriesWithAnImageAndSkipsTheRest()
	{
		XmlDocument doc = new XmlDocument();
		doc.LoadXml(FEED);
		AtomParser parser = new AtomParser(doc);

		PhotoDownloadSpec linked = parser.NextPhoto();
		Assert.Equal("tag:1", linked.Id);
		Assert.Equal("Linked", linked.Title);
		// The expected URI is the link's href, not either img src, resolved against the entry's
		// xml:base; the doubly escaped &amp;amp; ends up as a single &.
		Assert.Equal("http://photos.test/blog/big/p1.jpg?a=1&b=2", linked.ImageUri.ToString());
		// Issued at 10:00+02:00 is expected as 08:00, the same instant in UTC.
		Assert.Equal(new DateTime(2006, 5, 1, 8, 0, 0), linked.DateTime);

		// The entries with no content, with the relative xml:base and with no picture are passed
		// over, so the next photo is the xhtml entry.
		PhotoDownloadSpec inline = parser.NextPhoto();
		Assert.Equal("tag:3", inline.Id);
		Assert.Equal("http://photos.test/p3.png", inline.ImageUri.ToString());
		Assert.Equal(new DateTime(2006, 5, 2, 9, 30, 0), inline.DateTime);

		// Once the entries run out, the parser returns null.
		Assert.Null(parser.NextPhoto());
	}
}
