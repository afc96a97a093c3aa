/*
 * Each test runs the built program as a separate process through App.Run and judges it by its exit
 * code and the files it leaves behind, reading streams back with App.Codecs or external tools.
 * Every test starts from a fresh directory from App.Dir, so result names such as a_converted.jpg
 * are predictable.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

// F3 --convert and F4 --batch, through the built exe.
public class ConvertTests
{
    [Fact]
    public void ImageToJpgNamesEachResultAnew()
    {
        string dir = App.Dir(), source = App.Image(dir);
        Assert.Equal(0, App.Run($"--convert \"{source}\" jpg").Code);
        // A second conversion of the same source must not overwrite the first result; it takes the
        // next free name, a_converted_2.jpg.
        Assert.Equal(0, App.Run($"--convert \"{source}\" jpg").Code);
        Assert.Equal("mjpeg", App.Codecs(Path.Combine(dir, "a_converted.jpg")));
        Assert.Equal("mjpeg", App.Codecs(Path.Combine(dir, "a_converted_2.jpg")));
    }

    [Fact]
    public void ImageToPdfIsOnePageAt150Dpi()
    {
        string dir = App.Dir(), source = App.Image(dir);
        Assert.Equal(0, App.Run($"--convert \"{source}\" pdf").Code);
        string info = App.Tool("pdfinfo", "\"" + Path.Combine(dir, "a_converted.pdf") + "\"");
        Assert.Matches(@"Pages:\s+1\n", info);
        // At 150 DPI a pixel is 72/150 of a point, so a page of 144 x 72 pts corresponds to an
        // image of 300 x 150 pixels.
        Assert.Matches(@"Page size:\s+144 x 72 pts", info);
    }

    [Fact]
    public void AudioToMp3()
    {
        string dir = App.Dir(), source = App.Make(dir, "a.wav", "-f lavfi -i sine=duration=1");
        Assert.Equal(0, App.Run($"--convert \"{source}\" mp3").Code);
        Assert.Equal("mp3", App.Codecs(Path.Combine(dir, "a_converted.mp3")));
    }

    [Fact]
    public void VideoToMp4AndMp3()
    {
        string dir = App.Dir(), source = App.Make(dir, "v.avi", "-f lavfi -i testsrc=size=160x120:duration=1 -f lavfi -i sine=duration=1 -shortest -c:v mpeg4 -c:a mp3");
        Assert.Equal(0, App.Run($"--convert \"{source}\" mp4").Code);
        Assert.Equal(0, App.Run($"--convert \"{source}\" mp3").Code);
        // The MP4 keeps both streams, video listed before audio. The MP3 made from the same AVI
        // keeps only the audio.
        Assert.Equal("mpeg4\nmp3", App.Codecs(Path.Combine(dir, "v_converted.mp4")));
        Assert.Equal("mp3", App.Codecs(Path.Combine(dir, "v_converted.mp3")));
    }

    [Fact]
    public void PdfToPngPagesAt300Dpi()
    {
        string dir = App.Dir(), source = App.Image(dir);
        Assert.Equal(0, App.Run($"--convert \"{source}\" pdf").Code);
        Assert.Equal(0, App.Run($"--convert \"{Path.Combine(dir, "a_converted.pdf")}\" png 300").Code);
        // A PDF converted to PNG yields a folder named after the PDF with _converted appended,
        // holding one page-N.png per page. A one-page PDF therefore gives only page-1.png.
        string[] pages = Directory.GetFiles(Path.Combine(dir, "a_converted_converted"));
        Assert.Equal("page-1.png", Path.GetFileName(Assert.Single(pages)));
        // 144 x 72 pts at 300 DPI is 144 × 300 / 72 = 600 by 72 × 300 / 72 = 300 pixels.
        Assert.Contains("600x300", App.Tool("ffprobe", "-v error -show_entries stream=width,height -of csv=p=0:s=x \"" + pages[0] + "\""));
    }

    [Theory]
    [InlineData("a.txt", "png", "")]
    [InlineData("a.png", "png", "")]
    [InlineData("missing.png", "jpg", "")]
    [InlineData("a.pdf", "png", " 450")]
    public void RefusedConversionExitsOneWithLastError(string name, string target, string dpi)
    {
        string dir = App.Dir(), source = Path.Combine(dir, name), error = Path.Combine(App.Program, "last-error.txt");
        if (name != "missing.png") File.WriteAllText(source, "x");
        // Deleting the file first means the File.Exists check below can only pass if this run
        // wrote it.
        File.Delete(error);
        Assert.Equal(1, App.Run($"--convert \"{source}\" {target}{dpi}").Code);
        Assert.True(File.Exists(error));
        // A refusal must leave no partial output beside the source. The directory holds only the
        // source, or nothing at all for the missing case.
        Assert.Equal(name == "missing.png" ? new string[0] : new[] { source }, Directory.GetFiles(dir));
    }

    [Fact]
    public void BatchRecordsSuccessesAndErrors()
    {
        string home = App.Dir(), dir = App.Dir(), good = App.Image(dir), bad = Path.Combine(dir, "b.txt");
        File.WriteAllText(bad, "x");
        Assert.Equal(1, App.Run($"--batch jpg 300 \"{good}\" \"{bad}\"", home).Code);
        string state = Path.Combine(home, ".local/share/File Convert/notifications");
        Assert.Equal(new[] { Path.Combine(dir, "a_converted.jpg") }, File.ReadAllLines(Path.Combine(state, "last-batch-success.txt")));
        Assert.StartsWith(bad + "\t", Assert.Single(File.ReadAllLines(Path.Combine(state, "last-batch-errors.txt"))));
    }

    [Fact]
    public void BatchReadsAndDeletesTempList()
    {
        string dir = App.Dir(), good = App.Image(dir), list = Path.Combine(Path.GetTempPath(), "fc-" + Guid.NewGuid().ToString("N") + ".txt");
        // The list is UTF-16 with a CRLF ending, so the program must decode that encoding and drop
        // the line break to find the path.
        File.WriteAllText(list, good + "\r\n", Encoding.Unicode);
        Assert.Equal(0, App.Run($"--batch bmp 300 --list \"{list}\"", App.Dir()).Code);
        Assert.False(File.Exists(list));
        Assert.Equal("bmp", App.Codecs(Path.Combine(dir, "a_converted.bmp")));
    }
}
