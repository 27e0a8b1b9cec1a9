/*
 * Declares a class with only a public constructor that takes no arguments and sets no state.
 */
namespace EmguFFmpeg
{
    public class MediaRational
    {
        public MediaRational()
        {
        }
    }
}
