namespace CALVOBEX.Video;

/// <summary>
/// One row of the sheet's file-info panel. For the custom text, value is the template and
/// ParsedValue the text with its placeholders filled in.
/// </summary>
public class sFileInfoField
{
    public sFileInfoField()
    {
    }
    public sFileInfoField(string name, string value)
    {
        this.name = name;
        this.value = value;
    }
    public string name;
    public string value;
    public string ParsedValue;
}
