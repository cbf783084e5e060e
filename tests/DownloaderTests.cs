using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using Microsoft.Win32;
using PhotoDownloader;
using Xunit;

// One class, since its tests share the downloader's registry key.
public class DownloaderTests : IDisposable
{
	const string REG_KEY = @"Software\ZENRETIXSaver";
	/// <summary>
	/// xUnit builds a new instance for each test, so every test gets its own directory under the
	/// temp path.
	/// </summary>
	readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("d"));
	readonly string work;
	readonly string data;

	public DownloaderTests()
	{
		work = Directory.CreateDirectory(Path.Combine(dir, "Work")).FullName;
		data = Directory.CreateDirectory(Path.Combine(dir, "Data")).FullName;
		// The false argument keeps the delete from throwing when no key is left over.
		Registry.CurrentUser.DeleteSubKeyTree(REG_KEY, false);
	}

	public void Dispose()
	{
		Registry.CurrentUser.DeleteSubKeyTree(REG_KEY, false);
		Directory.Delete(dir, true);
	}

	string WriteFeed()
	{
		File.WriteAllText(Path.Combine(dir, "a.jpg"), "photo a");
		File.WriteAllText(Path.Combine(dir, "b.jpg"), "photo b");
		string feed = Path.Combine(dir, "atom.xml");
		File.WriteAllText(feed, "<feed version='0.3' xmlns='http://purl.org/atom/ns#'>"
			+ Entry("1", "First", "2006-05-01T10:00:00Z", "a.jpg")
			+ Entry("2", "Second", "2006-05-02T10:00:00Z", "b.jpg") + "</feed>");
		return new Uri(feed).AbsoluteUri;
	}

	string Entry(string id, string title, string issued, string file)
	{
		// The img src is an absolute file URI, so the photo downloads need no base address.
		return "<entry><id>" + id + "</id><title>" + title + "</title><issued>" + issued + "</issued>"
			+ "<content type='text/html' mode='escaped'>&lt;img src='" + new Uri(Path.Combine(dir, file)).AbsoluteUri
			+ "'&gt;</content></entry>";
	}

	// One start of the program: a new manager does one step and leaves its record.
	Operation Run(string feedUrl)
	{
		using (BitsManager mgr = new BitsManager(new SingleUrlSource(feedUrl), work, data))
		{
			// CurrentOperation is read before disposal; it is the record the next run resumes
			// from, and null means nothing is pending.
			mgr.ExecuteWhatever();
			return mgr.CurrentOperation;
		}
	}

	/// <summary>
	/// Reads the store's index.xml and renders each photo as id, title, date and file contents,
	/// sorted so the order of storing does not matter.
	/// </summary>
	string[] Stored()
	{
		XmlDocument index = new XmlDocument();
		index.Load(Path.Combine(data, "index.xml"));
		List<string> photos = new List<string>();
		foreach (XmlElement p in index.SelectNodes("/photos/photo"))
			photos.Add(p.GetAttribute("id") + " " + p.GetAttribute("title") + " " + p.GetAttribute("date") + " "
				+ File.ReadAllText(Path.Combine(data, p.GetAttribute("file"))));
		photos.Sort();
		return photos.ToArray();
	}

	[Fact]
	public void ThreeRunsFetchTheFeedThenItsNewPhotosIntoTheStore()
	{
		string feed = WriteFeed();
		// The first run fetches the index, the second queues a photo job and stages its list in
		// the work directory, and the third finishes it with nothing left pending.
		Assert.Equal(OperationType.FetchIndex, Run(feed).opType);
		Operation op = Run(feed);
		Assert.Equal(OperationType.FetchPhotos, op.opType);
		// The staged list is named by the BITS job id in "d" form plus .xml.
		Assert.True(File.Exists(Path.Combine(work, BitsUtil.GUIDToGuid(op.jobId).ToString("d") + ".xml")));
		Assert.Null(Run(feed));

		// Issued times in UTC are stored as "yyyy-MM-dd HH:mm:ss".
		string[] expected = { "1 First 2006-05-01 10:00:00 photo a", "2 Second 2006-05-02 10:00:00 photo b" };
		Assert.Equal(expected, Stored());
		Assert.Empty(Directory.GetFiles(work));

		// The next cycle finds nothing new, so it queues no photos and leaves no record.
		Assert.NotNull(Run(feed));
		Assert.Null(Run(feed));
		Assert.Equal(expected, Stored());
		// The index plus the two photos, so the repeated cycle added no copies.
		Assert.Equal(3, Directory.GetFiles(data).Length);
	}

	[Fact]
	public void AFeedThatCannotBeFetchedIsDroppedAtTheNextRun()
	{
		string missing = new Uri(Path.Combine(dir, "missing.xml")).AbsoluteUri;
		// The failed fetch is still recorded on the first run; the second run drops it, stores
		// nothing and leaves nothing pending.
		Assert.NotNull(Run(missing));
		Assert.Null(Run(missing));
		Assert.Empty(Directory.GetFiles(data));
	}

	[Fact]
	public void UninstallCancelsThePendingJobAndRemovesTheKey()
	{
		// The job is the one left recorded after the first run; Uninstall then gets an empty URL
		// because only the record matters.
		Bits.GUID jobId = Run(WriteFeed()).jobId;
		using (BitsManager mgr = new BitsManager(new SingleUrlSource(""), work, data))
			mgr.Uninstall();
		Assert.Null(Registry.CurrentUser.OpenSubKey(REG_KEY));
		Bits.IBackgroundCopyJob job;
		// Once the job is cancelled, looking it up by id is expected to fail with a COMException.
		Assert.Throws<COMException>(() => new Bits.BackgroundCopyManager2_0Class().GetJob(ref jobId, out job));
	}

	[Fact]
	public void UninstallRemovesTheKeyOfAJobThatIsGone()
	{
		Bits.GUID jobId = Run(WriteFeed()).jobId;
		Bits.IBackgroundCopyJob job;
		// The job is cancelled behind the manager's back, so Uninstall meets a record whose job no
		// longer exists and must still remove the key.
		new Bits.BackgroundCopyManager2_0Class().GetJob(ref jobId, out job);
		job.Cancel();
		using (BitsManager mgr = new BitsManager(new SingleUrlSource(""), work, data))
			mgr.Uninstall();
		Assert.Null(Registry.CurrentUser.OpenSubKey(REG_KEY));
	}

	[Fact]
	public void OperationRoundTripsAndRejectsAMalformedString()
	{
		// The string form is the operation type and the job GUID joined by "|"; null parses to
		// null and a string with no GUID part throws.
		string s = "FetchPhotos|" + Guid.NewGuid().ToString("d");
		Assert.Equal(s, Operation.FromString(s).ToString());
		Assert.Null(Operation.FromString(null));
		Assert.ThrowsAny<Exception>(() => Operation.FromString("FetchIndex"));
	}

	[Fact]
	public void GuessExtensionTakesTheLastSegmentsExtensionLowerCased()
	{
		// The query is ignored and ".JPG" comes back lower-cased; a name ending in a dot, or a dot
		// only in an earlier segment such as v1.2, falls back to the given default.
		Assert.Equal(".jpg", new PhotoDownloadSpec("1", new Uri("http://x.test/a/Pic.JPG?s=1"), null, null, DateTime.MinValue).GuessExtension(".png"));
		Assert.Equal(".png", new PhotoDownloadSpec("2", new Uri("http://x.test/a/pic."), null, null, DateTime.MinValue).GuessExtension(".png"));
		Assert.Equal(".png", new PhotoDownloadSpec("3", new Uri("http://x.test/v1.2/pic"), null, null, DateTime.MinValue).GuessExtension(".png"));
	}
}
