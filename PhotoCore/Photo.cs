/*
 * Pairs a loaded image with its title, description and timestamp; disposing the Photo disposes
 * that image.
 */
using System;
using System.Drawing;

namespace PhotoCore
{
  public class Photo : IDisposable
  {
    private readonly Image image;
    private readonly string title;
    private readonly string description;
    private readonly DateTime dateTime;
    
    public Photo(Image image, string title, string description, DateTime dateTime)
    {
      this.image = image;
      this.title = title;
      this.description = description;
      this.dateTime = dateTime;
    }
    
    /// <summary>
    /// Leaves title and description null and the time at DateTime.MinValue.
    /// </summary>
    public Photo(Image image)
    {
      this.image = image;
    }

    /// <summary>
    /// Virtual so subclasses can release more; the image is disposed even if a caller still holds
    /// it through the Image property.
    /// </summary>
    public virtual void Dispose()
    {
      if (image != null) image.Dispose();
    }

    public Image Image
    {
      get { return image; }
    }

    public string Title
    {
      get { return title; }
    }

    public string Description
    {
      get { return description; }
    }

    public DateTime DateTime
    {
      get { return dateTime; }
    }
  }
}
