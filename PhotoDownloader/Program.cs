/*
 * Runs the screen saver's background download step, or removes its jobs and data when started with
 * /uninstall. A named mutex lets one instance work at a time: a normal run gives up at once if
 * another instance holds it, while uninstall waits for it. A normal run goes on only when the
 * current user's configured screen saver matches, and then hands the settings' feed URL to
 * BitsManager with the repository's work and data directories. Exit codes are 1 when the mutex is
 * busy, 2 on failure and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PhotoCore;
using System.Xml;
using System.Net;
using System.IO;
using System.Diagnostics;
using PhotoDownloader.Properties;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace PhotoDownloader
{
	static class Program
	{
		private const string MUTEX_NAME = "ZENRETIXSaverDownload";

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			// Only the first argument is checked, case-insensitively.
			bool uninstall = args.Length > 0 && args[0].ToLower() == "/uninstall";

			using(Mutex mtx = new Mutex(false, MUTEX_NAME))
			{
				// A wait of 0 makes a normal run quit at once when the mutex is busy.
				bool fMutex = mtx.WaitOne(uninstall ? Timeout.Infinite : 0, false);
				if (!fMutex)
					return 1;

				try
				{
					Application.EnableVisualStyles();
					Application.SetCompatibleTextRenderingDefault(false);

					if (!uninstall)
					{
						// Are we running as a screen saver?
						using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop"))
						{
							if (key == null)
								return 0;
							string value = key.GetValue("SCRNSAVE.EXE") as string;
							// Exits unless the configured screen saver is the one named here.
							if (value == null || !value.ToLower().EndsWith(@"\noahss.scr"))
								return 0;
						}
					}

					// Answering No, which is the default button, leaves everything in place and
					// exits with 0.
					if (uninstall &&
						MessageBox.Show(
							"If you're planning on reinstalling the screen saver,\r\nyou may not want to delete the photos that have already\r\nbeen downloaded.\r\n\r\n" +
							"Would you like to delete all of the downloaded photos\r\nfor this screensaver?",
							"Delete", MessageBoxButtons.YesNo,MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2)
								== DialogResult.No)
					{
						return 0;
					}

					RepositoryManager repoMgr;
					try
					{
						repoMgr = new RepositoryManager();
						using (BitsManager bitsMgr = new BitsManager(
							new SingleUrlSource(Settings.Default.FeedUrl),
							repoMgr.WorkDir, repoMgr.DataDir))
						{
						
							if (!uninstall)
							{
								bitsMgr.ExecuteWhatever();
							}
							else
							{
								bitsMgr.Uninstall();
								repoMgr.DestroyAllData();
							}
						}
					}
					catch (Exception ex)
					{
						// Any failure while setting up or running the managers becomes exit code
						// 2. The finally block still releases the mutex.
						Trace.Fail(ex.ToString());
						return 2;
					}
				}
				finally
				{
					// Released before the handle is closed, so a waiting /uninstall gets the mutex rather than
					// an abandoned one.
					mtx.ReleaseMutex();
				}
			}
			return 0;
		}

		/// <summary>
		/// Marked obsolete as an error, so any call fails to compile. It fetches the feed
		/// synchronously, saves it to a temp file, parses it, downloads photos whose ids are not
		/// yet stored, and adds them in one batch.
		/// </summary>
		[Obsolete("don't use", true)]
		static void BroadbandDownload()
		{
			RepositoryManager repoMgr = new RepositoryManager();
			PhotoStream ps = new PhotoStream(repoMgr.DataDir, PhotoStream.Order.OldestFirst);
			XmlDocument doc = new XmlDocument();
			
			try
			{
				HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://www.photoblog.example/blog/atom.xml");
				HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
				using (Stream inStream = new BufferedStream(resp.GetResponseStream()))
				{
					string tempFile = Path.GetTempFileName();
					// GetTempFileName has already created an empty file, which FileMode.Truncate
					// requires.
					using (FileStream outStream = new FileStream(tempFile, FileMode.Truncate))
					{
						for(;;)
						{
							int w = inStream.ReadByte();
							if (w == -1)
								break;
							outStream.WriteByte((byte)w);
						}
					}
					doc.Load(tempFile);
					File.Delete(tempFile);
				}
			}
			catch (WebException)
			{
				// no network connection
				return;
			}

			AtomParser parser = new AtomParser(doc);
			List<PhotoSpec> specs = new List<PhotoSpec>();
			PhotoDownloadSpec photoDs;
			while((photoDs = parser.NextPhoto()) != null)
			{
				// Skips entries with no id and photos the stream already holds, so a rerun does
				// not download them again.
				if (photoDs.Id == null || ps.HasId(photoDs.Id))
					continue;
				PhotoSpec spec = Download(photoDs, repoMgr.DataDir);
				if (spec != null)
					specs.Add(spec);
			}
			// Sorts by ascending date so the batch reaches the stream oldest first.
			specs.Sort(delegate(PhotoSpec a, PhotoSpec b)
				{
					return a.date.CompareTo(b.date);
				});
			if (specs.Count > 0)
				ps.AddPhoto(specs.ToArray());
		}

		/// <summary>
		/// Saves the image under a new random name plus an extension chosen from the response
		/// content type. Returns null for a WebException or for an unmapped type; other exceptions
		/// propagate.
		/// </summary>
		private static PhotoSpec Download(PhotoDownloadSpec dlSpec, string baseDir)
		{
			Uri uri = dlSpec.ImageUri;
			try
			{
				HttpWebRequest req = (HttpWebRequest)WebRequest.CreateDefault(uri);
				HttpWebResponse resp = (HttpWebResponse)req.GetResponse();

				Dictionary<string, string> ct2ExtMap = new Dictionary<string, string>();
				ct2ExtMap["image/bmp"] = ".bmp";
				ct2ExtMap["image/gif"] = ".gif";
				ct2ExtMap["image/jpeg"] = ".jpg";
				ct2ExtMap["image/jpg"] = ".jpg";
				ct2ExtMap["image/png"] = ".png";
				ct2ExtMap["image/x-png"] = ".png";
				ct2ExtMap["image/tiff"] = ".tiff";

				using (Stream inStream = resp.GetResponseStream())
				{
					// The header must equal a key exactly, so a value such as "image/jpeg; q=1" or
					// different casing returns null.
					string contentType = resp.Headers["Content-Type"];
					if (contentType == null)
						return null;
					string ext;
					if (!ct2ExtMap.TryGetValue(contentType, out ext) || ext == null)
						return null;
					string fileName = Guid.NewGuid().ToString("d").Trim('{', '}') + ext;
					string filePath = Path.Combine(baseDir, fileName);
					using (FileStream outStream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536))
					using (Stream bufInStream = new BufferedStream(inStream, 65536))
					{
						for (; ; )
						{
							int w = bufInStream.ReadByte();
							if (w == -1)
								break;
							outStream.WriteByte((byte)w);
						}
						// Records only the file name, which is relative to baseDir.
						return new PhotoSpec(dlSpec.Id, Path.GetFileName(filePath),
							dlSpec.Title, dlSpec.Description, dlSpec.DateTime);
					}
				}
			}
			catch (WebException)
			{
				return null;
			}
		}

		[DllImport("kernel32.dll")]
		static extern int Beep(uint freq, uint duration);
	}
}
