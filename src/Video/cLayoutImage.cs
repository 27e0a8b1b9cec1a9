/*
 * Holds the settings for placing one image: the image, its position and size, a centring flag, a
 * scale mode and an opacity. These are plain mutable properties, and the constructors store their
 * arguments without any checks.
 */
using System.Drawing;

namespace CALVOBEX.Video;

public class cLayoutImage
{
    
    public cLayoutImage()
    {
        this.Image = null;
        this.Position = new Point(0, 0);
        this.Size = new Size(0, 0);
        this.ScaleMode = ScaleModes.None;
        this.Center = false;
        // Opacity defaults to 255, and no range is enforced on it.
        this.Opacity = 255;
    }
    public cLayoutImage(Image image, Point position, Size size, bool center, ScaleModes scalemode,int opacity)
    {
        this.Image =image;
        this.Position = position;
        this.Size = size;
        this.Center = center;
        this.ScaleMode = scalemode;
        this.Opacity = opacity;
    }
    public ScaleModes ScaleMode { get; set; }

   

    public Image Image { get; set; }
    public Point Position { get; set; }
    public bool Center { get; set; }
    public Size Size { get; set; }
    public int Opacity { get; set; }

    public enum ScaleModes
    {
        None,
        Stretch,
        Fit
    }



}
