/*
 * Exercises PhotoStream, a directory of photo files indexed by index.xml or by a named index file,
 * and the Util image helpers. Photos go in as PhotoSpec records, come back through NextPhoto in
 * oldest, newest or random order, and move between stores with CopyTo. The Util tests cover EXIF
 * rotation and date taken, scaling to fit or fill, and centering. Sample JPEGs are read from a
 * data folder beside the test assembly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using PhotoCore;
using Xunit;

public class PhotoCoreTests : IDisposable
{
	/// <summary>
	/// A fresh directory for each test instance, deleted with its contents in Dispose.
	/// </summary>
	readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("d"))).FullName;

	public void Dispose()
	{
		Directory.Delete(dir, true);
	}

	static string Data(string file)
	{
		return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", file);
	}

	/// <summary>
	/// Copies a sample JPEG under the given name, while a null name gives a spec pointing at a file
	/// that does not exist; the date is January 1 of year 2000+n, so a higher n is newer.
	/// </summary>
	PhotoSpec Stored(int n, string file)
	{
		if (file != null)
			File.Copy(Data("orientation6.jpg"), Path.Combine(dir, file), true);
		return new PhotoSpec(n.ToString(), file ?? "missing.jpg", "t" + n, null, new DateTime(2000 + n, 1, 1));
	}

	/// <summary>
	/// Calls NextPhoto count times and disposes each photo, recording its title, or "-" when the
	/// stream returns null.
	/// </summary>
	static string Play(PhotoStream stream, int count)
	{
		List<string> titles = new List<string>();
		for (int i = 0; i < count; i++)
			using (Photo photo = stream.NextPhoto())
				titles.Add(photo == null ? "-" : photo.Title);
		return string.Join(" ", titles);
	}

	[Fact]
	public void PlaysInOrderSkippingMissingAndDisabledPhotos()
	{
		PhotoStream store = new PhotoStream(dir, PhotoStream.Order.OldestFirst);
		Assert.Equal("-", Play(store, 1));
		store.AddPhoto(Stored(1, "1.jpg"), Stored(2, "2.jpg"), Stored(3, null), Stored(4, "4.jpg"));
		// Adding id 1 again does not add an entry, so the index holds four photo elements,
		// including photo 3 whose file is missing.
		store.AddPhoto(Stored(1, "1.jpg"));
		Assert.Equal(4, File.ReadAllText(Path.Combine(dir, "index.xml")).Split(new[] { "<photo " }, StringSplitOptions.None).Length - 1);
		// Photo 3 is skipped for its missing file, and after t4 playback wraps back to the oldest.
		Assert.Equal("t1 t2 t4 t1", Play(store, 4));
		Assert.Equal("t4 t2 t1", Play(new PhotoStream(dir, PhotoStream.Order.NewestFirst), 3));

		PhotoStream newest = new PhotoStream(dir, PhotoStream.Order.NewestFirst);
		Assert.True(newest.HasId("2"));
		store.AddPhotoDisabled("2");
		store.AddPhotoDisabled("5");
		// The stream opened before the change still plays t2 in its first pass but drops it after
		// wrapping, so the disabled flag takes hold when the stream starts over.
		Assert.Equal("t4 t2 t1 t4 t1", Play(newest, 5));
		// Disabling id 5, which was never added, does not make HasId report it.
		Assert.False(new PhotoStream(dir, PhotoStream.Order.NewestFirst).HasId("5"));
	}

	[Fact]
	public void CopyToMovesTheFilesAndIndexesThem()
	{
		string work = Directory.CreateDirectory(Path.Combine(dir, "work")).FullName;
		// A staging store with its own index file, job.xml; Stored copies into dir, so the file is
		// then moved into work by hand.
		PhotoStream staged = new PhotoStream(work, "job.xml", PhotoStream.Order.NewestFirst);
		staged.AddPhoto(Stored(1, "1.jpg"));
		File.Move(Path.Combine(dir, "1.jpg"), Path.Combine(work, "1.jpg"));
		// Read through a freshly opened staging stream, CopyTo moves the file out of work and
		// indexes it in the main store.
		new PhotoStream(work, "job.xml", PhotoStream.Order.NewestFirst).CopyTo(new PhotoStream(dir, PhotoStream.Order.NewestFirst));
		Assert.False(File.Exists(Path.Combine(work, "1.jpg")));
		Assert.Equal("t1", Play(new PhotoStream(dir, PhotoStream.Order.NewestFirst), 1));
	}

	[Fact]
	public void RandomPlaysTheSamePhotosInAnotherOrder()
	{
		// All twelve specs share this one file, so only their titles differ.
		File.Copy(Data("orientation6.jpg"), Path.Combine(dir, "p.jpg"));
		PhotoSpec[] specs = new PhotoSpec[12];
		for (int i = 0; i < specs.Length; i++)
			specs[i] = new PhotoSpec(i.ToString(), "p.jpg", "t" + i, null, DateTime.MinValue);
		new PhotoStream(dir, PhotoStream.Order.OldestFirst).AddPhoto(specs);

		string oldest = Play(new PhotoStream(dir, PhotoStream.Order.OldestFirst), 12);
		string random = Play(new PhotoStream(dir, PhotoStream.Order.Random), 12);
		Assert.NotEqual(oldest, random);
		string[] sorted = random.Split(' ');
		Array.Sort(sorted);
		string[] expected = oldest.Split(' ');
		Array.Sort(expected);
		// Random order must differ from oldest-first yet hold exactly the same titles.
		Assert.Equal(expected, sorted);
	}

	[Fact]
	public void APhotoWithNoDateIsDatedByItsFile()
	{
		string file = Path.Combine(dir, "p.jpg");
		File.Copy(Data("orientation6.jpg"), file);
		// The hand-written entry has no date attribute, so the photo's date is expected to be the
		// file's creation time in UTC.
		File.WriteAllText(Path.Combine(dir, "index.xml"), "<photos><photo id='1' file='p.jpg' title='t1'/></photos>");
		using (Photo photo = new PhotoStream(dir, PhotoStream.Order.OldestFirst).NextPhoto())
			Assert.Equal(File.GetCreationTimeUtc(file), photo.DateTime);
	}

	[Fact]
	public void AutoRotateTurnsImagesUprightAndGetDateTakenReadsExif()
	{
		using (Bitmap six = new Bitmap(Data("orientation6.jpg")))
		using (Bitmap five = new Bitmap(Data("orientation5.jpg")))
		{
			Assert.Equal(new DateTime(2010, 5, 1, 12, 30, 0), Util.GetDateTaken(six, DateTime.MinValue));
			// orientation5.jpg carries no date taken, so the fallback comes back.
			Assert.Equal(DateTime.MinValue, Util.GetDateTaken(five, DateTime.MinValue));
			Util.AutoRotate(six);
			Util.AutoRotate(five);
			// EXIF orientations 5 and 6 both swap width and height, so both images end up 20 by
			// 40.
			Assert.Equal(new Size(20, 40), six.Size);
			Assert.Equal(new Size(20, 40), five.Size);
			// The stored image has a blue square in its top-left corner; transposed, it stays there.
			Assert.True(five.GetPixel(4, 4).B > 200 && five.GetPixel(4, 4).R < 80);
			// The opposite corner is expected to be red.
			Assert.True(five.GetPixel(15, 35).R > 200);
		}
	}

	[Fact]
	public void ConstrainFitsOrFillsAndCenterMayGoNegative()
	{
		Size result;
		using (Bitmap large = new Bitmap(400, 300))
		{
			// Fitting 400x300 into 200x200 scales by 0.5 to 200x150; with filling on (fourth
			// argument) it scales by 200/300, giving 266.67, kept as 266x200.
			Util.Constrain(large, new Size(200, 200), false, false, out result);
			Assert.Equal(new Size(200, 150), result);
			Util.Constrain(large, new Size(200, 200), false, true, out result);
			Assert.Equal(new Size(266, 200), result);
		}
		using (Bitmap small = new Bitmap(100, 50))
		{
			// A smaller image keeps its size unless enlarging is on (third argument), which
			// doubles 100x50 to 200x100.
			Util.Constrain(small, new Size(200, 200), false, false, out result);
			Assert.Equal(new Size(100, 50), result);
			Util.Constrain(small, new Size(200, 200), true, false, out result);
			Assert.Equal(new Size(200, 100), result);
		}
		// Center gives half the difference, (200-300)/2 = -50 and (200-100)/2 = 50, so an image
		// larger than the area gets a negative offset.
		Assert.Equal(new Point(-50, 50), Util.Center(new Size(300, 100), new Size(200, 200)));
	}
}
