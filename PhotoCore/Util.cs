/*
 * Bitmap helpers that rotate an image in place from its orientation property, read a taken date
 * from metadata, and compute fitted sizes and centring offsets for drawing.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace PhotoCore
{
  public static class Util
  {
    /// <summary>
    /// Indexed by orientation value minus one, so values 1 to 8 map to entries 0 to 7.
    /// </summary>
    static readonly RotateFlipType[] ROTATIONS = new RotateFlipType[] {
	RotateFlipType.RotateNoneFlipNone,
	RotateFlipType.RotateNoneFlipX,
	RotateFlipType.Rotate180FlipNone,
	RotateFlipType.Rotate180FlipX,
	RotateFlipType.Rotate90FlipX,
	RotateFlipType.Rotate90FlipNone,
	RotateFlipType.Rotate270FlipX,
	RotateFlipType.Rotate270FlipNone
    };

    public static void AutoRotate(Bitmap bitmap)
    {
      if (Array.IndexOf(bitmap.PropertyIdList, 0x0112) >= 0) {
	PropertyItem pi = bitmap.GetPropertyItem(0x0112);
	ushort orientation = BitConverter.ToUInt16(pi.Value, 0);
	bool rotate = true;
	// Only values 2 to 8 rotate, and 1 or any other value leaves the bitmap unchanged; for
	// example, 6 selects ROTATIONS[5], Rotate90FlipNone.
	switch (orientation) {
	  case 0x01: rotate = false; break;
	  case 0x02: break;
	  case 0x03: break;
	  case 0x04: break;
	  case 0x05: break;
	  case 0x06: break;
	  case 0x07: break;
	  case 0x08: break;
	  default: rotate = false; break;
	}
	if (rotate) {
	  bitmap.RotateFlip(ROTATIONS[orientation - 1]);
	}
      }
    }

    public static DateTime GetDateTaken(Bitmap bitmap, DateTime defaultValue)
    {
      try {
	int[] props = bitmap.PropertyIdList;
	foreach (int propId in new int[] { 0x9003, 0x0132 }) {
	  if (Array.IndexOf(props, propId) >= 0) {
	    PropertyItem pi = bitmap.GetPropertyItem(propId);
	    // Skips empty values or ones starting with space, NUL or '0'. A parse failure moves on to
	    // the next id, but a value shorter than 19 bytes throws outside the inner catch and
	    // returns defaultValue at once.
	    if (pi.Len != 0 && pi.Value[0] != ' ' && pi.Value[0] != '\0' && pi.Value[0] != '0') {
	      try {
		return DateTime.ParseExact(Encoding.ASCII.GetString(pi.Value, 0, 19), "yyyy:MM:dd HH:mm:ss", null);
	      } catch (FormatException) {
	      }
	    }
	  }
	}
      } catch (Exception) {
      }

      return defaultValue;
    }

    public static void Constrain(Image image, Size constrain, bool stretch, bool fill, out Size result)
    {
      result = new Size();

      double ratioW = (double)image.Width / constrain.Width;
      double ratioH = (double)image.Height / constrain.Height;

      // Smaller images keep their size unless stretch is set. Example: 1600x900 into 800x800 gives
      // ratios 2 and 1.125; fitting divides by 2 for 800x450, and filling divides by 1.125 for
      // 1422x800.
      if (stretch || ratioW > 1.0 || ratioH > 1.0) {
	double ratio;
	if (fill) {
	  ratio = Math.Min(ratioW, ratioH);
	} else {
	  ratio = Math.Max(ratioW, ratioH);
	}
	result.Width = (int)(image.Width / ratio);
	result.Height = (int)(image.Height / ratio);
      } else {
	result.Width = image.Width;
	result.Height = image.Height;
      }
    }
    
    public static Point Center(Size obj, Rectangle anchor)
    {
      // The offset goes negative when obj is larger; for example, 1422 in 800 gives -311, which
      // centres the overhang.
      return new Point(anchor.Left + (anchor.Width - obj.Width) / 2, anchor.Top + (anchor.Height - obj.Height) / 2);
    }
    
    public static Point Center(Size obj, Size anchor)
    {
      return Center(obj, new Rectangle(new Point(0, 0), anchor));
    }
  }
}
