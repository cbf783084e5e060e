/*
 * Keeps an XML index of photos in a data directory and hands them out one at a time in a chosen
 * order. Reset loads the enabled entries into the specs list, and NextPhoto walks that list under
 * lock(this), reloading only when the index file's write time changes. AddPhoto and
 * AddPhotoDisabled edit the file on disk, so their changes reach the list only at a later reload.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml;
using System.Globalization;

namespace PhotoCore
{
  public class PhotoStream
  {
    public enum Order
    {
      OldestFirst,
      NewestFirst,
      Random
    }

    internal const string DATE_FORMAT = "yyyy-MM-dd HH:mm:ss";

    private readonly string dataDir;
    private readonly Order order;
    private readonly string xmlFilePath;
    /// <summary>
    /// Replaced as a whole by Reset and read by NextPhoto under lock(this); pos is the next index
    /// to hand out.
    /// </summary>
    private List<PhotoSpec> specs;
    private int pos;
    private DateTime lastRefresh;

    public PhotoStream(string dataDir, Order order)
      : this(dataDir, "index.xml", order)
    {
    }

    public PhotoStream(string dataDir, string indexFile, Order order)
    {
      this.dataDir = dataDir;
      this.xmlFilePath = Path.Combine(dataDir, indexFile);
      this.order = order;
      pos = 0;
      lastRefresh = DateTime.MinValue;
      Reset();
    }

    /// <summary>
    /// Checks only the loaded list, which excludes disabled entries and anything added since the
    /// last reload.
    /// </summary>
    public bool HasId(string id)
    {
      foreach (PhotoSpec spec in specs) {
	if (spec.id == id) {
	  return true;
	}
      }

      return false;
    }

    private XmlDocument LoadIndex()
    {
      XmlDocument doc = new XmlDocument();
      doc.XmlResolver = null;
      if (File.Exists(xmlFilePath)) {
	doc.Load(xmlFilePath);
      } else {
	doc.AppendChild(doc.CreateElement("photos"));
      }
      return doc;
    }

    public void AddPhoto(params PhotoSpec[] specs)
    {
      XmlDocument doc = LoadIndex();

      foreach (PhotoSpec spec in specs) {
	// Checks against the document being built, so it skips ids already in the file, including
	// disabled ones, and also repeats within specs.
	if (!ContainsId(doc, spec.id)) {
	  XmlElement photo = doc.CreateElement("photo");
	  photo.SetAttribute("id", spec.id);
	  photo.SetAttribute("file", spec.file);
	  photo.SetAttribute("title", spec.title);
	  photo.SetAttribute("date", spec.date);

	  XmlText desc = doc.CreateTextNode(spec.desc);
	  photo.AppendChild(desc);

	  doc.DocumentElement.AppendChild(photo);
	}
      }
      
      doc.Save(xmlFilePath);
    }

    private static bool ContainsId(XmlDocument doc, string id)
    {
      foreach (XmlNode photo in doc.SelectNodes("/photos/photo")) {
	if (GetAttribute(photo, "id") == id) {
	  return true;
	}
      }

      return false;
    }

    public void AddPhotoDisabled(string id)
    {
      XmlDocument doc = LoadIndex();
      XmlElement photo = null;
      // The loop does not stop at a match, so the last element with this id is the one marked.
      foreach (XmlElement el in doc.SelectNodes("/photos/photo")) {
	if (el.GetAttribute("id") == id) {
	  photo = el;
	}
      }
      // An unknown id gets a bare entry, so a later AddPhoto of that id is refused.
      if (photo == null) {
	photo = doc.CreateElement("photo");
	photo.SetAttribute("id", id);
	doc.DocumentElement.AppendChild(photo);
      }
      photo.SetAttribute("disabled", "true");
      doc.Save(xmlFilePath);
    }

    /// <summary>
    /// Returns a newly loaded Photo that the caller must dispose, and skips entries whose file is
    /// missing or unreadable. At the end of the list it calls Reset once, which reloads or just
    /// rewinds, and it returns null if that pass also runs out, for example when every file is
    /// missing.
    /// </summary>
    public Photo NextPhoto()
    {
      bool reloaded = false;
      lock (this) {
	while (true) {
	  if (pos < specs.Count) {
	    PhotoSpec spec = specs[pos++];
	    Photo photo = spec.ToPhoto(dataDir);
	    if (photo != null) {
	      return photo;
	    }
	  } else {
	    if (reloaded) {
	      return null;
	    }
	    Reset();
	    reloaded = true;

	    if (pos >= specs.Count) {
	      return null;
	    }
	  }
	}
      }
    }

    private void Reset()
    {
      // If the write time matches the last load, only rewinds; a missing file reports a fixed time
      // and loads as an empty list.
      if (lastRefresh == File.GetLastWriteTimeUtc(xmlFilePath)) {
	lock (this) {
	  pos = 0;
	}
	return;
      }
      
      DateTime stamp = File.GetLastWriteTimeUtc(xmlFilePath);
      List<PhotoSpec> specs = new List<PhotoSpec>();
      if (File.Exists(xmlFilePath)) {
	XmlDocument doc = new XmlDocument();
	doc.XmlResolver = null;
	doc.Load(xmlFilePath);
	foreach (XmlNode photo in doc.SelectNodes("/photos/photo")) {
	  if (photo.Attributes["disabled"] != null) {
	    continue;
	  }

	  string id = GetAttribute(photo, "id");
	  string file = GetAttribute(photo, "file");
	  string title = GetAttribute(photo, "title");
	  string desc = photo.InnerText;
	  DateTime date;
	  // A missing or malformed date leaves MinValue, which PhotoSpec stores as no date.
	  DateTime.TryParseExact(GetAttribute(photo, "date"), DATE_FORMAT, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out date);

	  specs.Add(new PhotoSpec(id, file, title, desc, date));
	}

	// OldestFirst keeps the file's element order and NewestFirst reverses it; neither sorts by the
	// date attribute.
	switch (order) {
	  case Order.OldestFirst:
	    break;
	  case Order.NewestFirst:
	    specs.Reverse();
	    break;
	  case Order.Random:
	    Random random = new Random();
	    // Fisher–Yates shuffle: each position, working from the end, swaps with a random index at
	    // or before it.
	    for (int i = specs.Count - 1; i > 0; i--) {
	      int j = random.Next(i + 1);
	      PhotoSpec swap = specs[i];
	      specs[i] = specs[j];
	      specs[j] = swap;
	    }
	    break;
	}
      }

      lock (this) {
	// Stamped with the time read before loading, so a write during the load triggers another reload next time.
	lastRefresh = stamp;
	this.specs = specs;
	pos = 0;
      }
    }

    private static string GetAttribute(XmlNode node, string attributeName)
    {
      XmlAttribute attribute = node.Attributes[attributeName];
      return attribute?.Value;
    }
    
    /// <summary>
    /// Moves each listed file that exists into the other stream's directory, then adds every loaded
    /// entry to its index, including entries whose file was missing.
    /// </summary>
    public void CopyTo(PhotoStream realPhotoStream)
    {
      foreach (PhotoSpec spec in specs) {
	string srcFile = Path.Combine(dataDir, spec.file);
	string dstFile = Path.Combine(realPhotoStream.dataDir, spec.file);
	if (File.Exists(srcFile)) {
	  File.Move(srcFile, dstFile);
	}
      }
      realPhotoStream.AddPhoto(specs.ToArray());
    }
  }

  public class PhotoSpec
  {
    public readonly string id;
    public readonly string file;
    public readonly string title;
    public readonly string desc;
    public readonly string date;
    
    public PhotoSpec(string id, string file, string title, string desc, DateTime date)
    {
      this.id = id;
      this.file = file;
      this.title = title;
      this.desc = desc;
      // Stored as text in DATE_FORMAT, the same form AddPhoto writes into the index; MinValue,
      // meaning no date, is stored empty so that ToPhoto falls back to the file's creation time.
      this.date = date == DateTime.MinValue ? string.Empty : date.ToString(PhotoStream.DATE_FORMAT);
    }

    /// <summary>
    /// Returns null instead of throwing when the file is missing or loading fails, which NextPhoto
    /// treats as a skip.
    /// </summary>
    public Photo ToPhoto(string baseDir)
    {
      try {
	string path = Path.Combine(baseDir, file);
	if (!File.Exists(path)) {
	  return null;
	}

	DateTime d;
	if (date == null || !DateTime.TryParseExact(date, PhotoStream.DATE_FORMAT, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d)) {
	  d = File.GetCreationTimeUtc(path);
	}

	// Image.FromFile keeps the file open until the image is disposed; a non-Bitmap image fails the
	// cast and yields null.
	Bitmap image = (Bitmap)Image.FromFile(path);
	Util.AutoRotate(image);

	return new Photo(image, title, desc, d);
      } catch {
	return null;
      }
    }
  }

  public class RepositoryManager {
    public RepositoryManager()
    {
      Directory.CreateDirectory(WorkDir);
      Directory.CreateDirectory(DataDir);
    }
    
    string BaseDir {
      // Per-user folder under local application data that holds Work and Data.
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENRETIXSaver"); }
    }

    public string WorkDir {
      get { return Path.Combine(BaseDir, "Work"); }
    }

    public string DataDir {
      get { return Path.Combine(BaseDir, "Data"); }
    }
    
    public string CreateWorkArea()
    {
      // Each call makes a fresh directory named by a hyphenated GUID, so separate calls get
      // separate areas.
      string dir = Path.Combine(WorkDir, Guid.NewGuid().ToString("d"));
      Directory.CreateDirectory(dir);
      return dir;
    }
    
    public void DestroyAllData()
    {
      Directory.Delete(BaseDir, true);
    }
  }
}
