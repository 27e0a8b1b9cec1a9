/*
 * Holds the three colours used for thumbnail text: the fill, the outline and the shadow. The
 * parameterless constructor gives white text with a black outline and a black shadow.
 */
using System.Drawing;

namespace CALVOBEX.Video;

public class cThumbnailFontColors
{
    public cThumbnailFontColors()
    {
        this.Color = Color.White;
        this.OutlineColor = Color.Black;
        this.ShadowColor = Color.Black;
    }
    public cThumbnailFontColors(Color Color, Color outlineColor, Color shadowColor )
    {
        this.Color = Color;
        this.OutlineColor = outlineColor;
        this.ShadowColor = shadowColor;
    }
    public Color Color { get; set; }
    public Color OutlineColor { get; set; }
    public Color ShadowColor { get; set; }

}
