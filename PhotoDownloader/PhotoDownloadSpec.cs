/*
 * Carries one photo's id, image address, title, description and timestamp from the feed parser to
 * the downloader, and derives a file extension from the image path.
 */
using System;

namespace PhotoDownloader
{
	public class PhotoDownloadSpec
	{
		public PhotoDownloadSpec(string id, Uri imageUri, string title, string desc, DateTime dateTime)
		{
			this.id = id; this.imageUri = imageUri; this.title = title;
			this.desc = desc; this.dateTime = dateTime;
		}

		public string Id
		{
			get { return id; }
			set { id = value; }
		}

		public Uri ImageUri
		{
			get { return imageUri; }
			set { imageUri = value; }
		}

		public string Title
		{
			get { return title; }
			set { title = value; }
		}

		public string Description
		{
			get { return desc; }
			set { desc = value; }
		}

		public DateTime DateTime
		{
			get { return dateTime; }
			set { dateTime = value; }
		}

		/// <summary>
		/// Takes the lower-cased text from the last dot of the last path segment, so
		/// "/img/Photo.JPG" gives ".jpg". "/img/" and "/a." give defaultExtension. AbsolutePath
		/// throws for a relative imageUri.
		/// </summary>
		public string GuessExtension(string defaultExtension)
		{
			if (imageUri.AbsolutePath == null)
				return defaultExtension;
			string abs = imageUri.AbsolutePath;
			string[] split = abs.Split('/');
			if (split.Length > 0)
			{
				string leafStr = split[split.Length - 1];
				int ch = leafStr.LastIndexOf('.');
				if (ch >= 0)
				{
					string ext = leafStr.Substring(ch);
					if (ext != ".")
						return ext.ToLower();
				}
			}
			return defaultExtension;
		}

		private string id;
		private Uri imageUri;
		private string title;
		private string desc;
		private DateTime dateTime;
	}
}
