/*
 * Prints details for up to a given number of photos taken from a PhotoStream over a data folder:
 * title, date, pixel size, the size Util.Constrain gives for a 1024x768 screen, the point
 * Util.Center gives, and Util.GetDateTaken's result. Arguments are positional and optional:
 * folder, order (any letter case), count.
 */
using System;
using System.Drawing;
using PhotoCore;

namespace PhotoCoreExample
{
  /// <summary>
  /// Plays a photo store the way a screen saver would:
  /// PhotoCoreExample [data folder] [NewestFirst|OldestFirst|Random] [count]
  /// </summary>
  static class Program
  {
    static void Main(string[] args)
    {
      string dataDir = args.Length > 0 ? args[0] : new RepositoryManager().DataDir;
      PhotoStream.Order order = args.Length > 1
	? (PhotoStream.Order)Enum.Parse(typeof(PhotoStream.Order), args[1], true) : PhotoStream.Order.NewestFirst;
      int count = args.Length > 2 ? int.Parse(args[2]) : 5;
      Size screen = new Size(1024, 768);

      PhotoStream stream = new PhotoStream(dataDir, order);
      for (int i = 0; i < count; i++) {
	using (Photo photo = stream.NextPhoto()) {
	  // A null photo prints the message and ends the run, even after earlier photos were printed,
	  // so a count above what the stream yields stops early.
	  if (photo == null) {
	    Console.WriteLine("Nothing to play in " + dataDir);
	    return;
	  }
	  Size fit;
	  Util.Constrain(photo.Image, screen, false, false, out fit);
	  Console.WriteLine("{0} ({1:yyyy-MM-dd HH:mm}): {2}x{3}, shown {4}x{5} at {6}, taken {7:yyyy-MM-dd HH:mm}",
	    photo.Title, photo.DateTime, photo.Image.Width, photo.Image.Height, fit.Width, fit.Height,
	    Util.Center(fit, screen), Util.GetDateTaken((Bitmap)photo.Image, DateTime.MinValue));
	}
      }
    }
  }
}
