/*
 * Checks --reveal on a file and on a folder. Also checks that Reveal and RevealMany report a
 * missing path with a FileNotFoundException.
 */
using System.IO;
using Xunit;

// F9 --reveal, through the Explorer stand-in.
public class RevealTests
{
    [Fact]
    public void RevealShowsFileAndPdfResultFolder()
    {
        string dir = App.Dir(), image = App.Image(dir);
        App.Run($"--convert \"{image}\" pdf");
        // Converting the PDF creates the a_converted_converted folder that the second reveal
        // targets.
        App.Run($"--convert \"{Path.Combine(dir, "a_converted.pdf")}\" jpg");
        Assert.Equal($"Explorer: {dir} -> a_converted.pdf\n", App.Run($"--reveal \"{Path.Combine(dir, "a_converted.pdf")}\"").Output);
        Assert.Equal($"Explorer: {dir} -> a_converted_converted\n", App.Run($"--reveal \"{Path.Combine(dir, "a_converted_converted")}\"").Output);
    }

    [Fact]
    public void RevealOfMissingPathSaysResultNotFound()
    {
        Assert.Equal("ไม่พบไฟล์ผลลัพธ์", Assert.Throws<FileNotFoundException>(() => App.Call("Reveal", "/tmp/no-such-result.png")).Message);
        // RevealMany's message only has to start with this text, leaving room for added detail.
        Assert.StartsWith("ไม่พบไฟล์ผลลัพธ์", Assert.Throws<FileNotFoundException>(() => App.Call("RevealMany", (object)new[] { "/tmp/no-such-result.png" })).Message);
    }
}
