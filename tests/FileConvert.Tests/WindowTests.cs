/*
 * Builds the main window with App.Window and drives it through its private fields and methods by
 * reflection. It checks the default format, conversion of the queue, and how results are opened.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// F1 the main window through its own code, and F2 opening its results.
public class WindowTests
{
    [Fact]
    public void ConvertAllConvertsEachQueuedFileBesideItsOriginal()
    {
        string first = App.Dir(), second = App.Dir();
        string[] files = { App.Image(first), App.Image(second, "b.jpg") };
        App.Window(files, async form =>
        {
            Assert.Equal("WEBP", App.Field<ComboBox>(form, "format").Text);
            // ConvertQueue is private and async. Awaiting its Task ensures every item has finished
            // before the status column is read.
            await (Task)App.Code.GetMethod("ConvertQueue", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
            ListView queue = App.Field<ListView>(form, "queue");
            Assert.All(queue.Items.Cast<ListViewItem>(), item => Assert.Equal("✓ เสร็จแล้ว", item.SubItems[2].Text));
            string shown = App.Stdout(() => App.Field<Button>(form, "open").PerformClick());
            Assert.Contains("Explorer: " + first + " -> a_converted.webp\n", shown);
            Assert.Contains("Explorer: " + second + " -> b_converted.webp\n", shown);
            queue.Items[1].Selected = true;
            // OnDoubleClick is protected, so reflection raises the same event a real double click
            // would, acting on the selected row only.
            System.Action doubleClick = () => typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(queue, new object[] { System.EventArgs.Empty });
            shown = App.Stdout(doubleClick);
            Assert.Equal("Explorer: " + second + " -> b_converted.webp\n", shown);
            // A result moved away since: the window says so in a message box, which this closes.
            string result = Path.Combine(second, "b_converted.webp"), moved = Path.Combine(second, "moved.webp"), box = null;
            File.Move(result, moved);
            // This is posted before the double click, so it runs once the message box pumps
            // messages. It finds the box as the open form other than the main one, records its
            // title and closes it.
            form.BeginInvoke((System.Action)(() => { Form message = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form); box = message?.Text; message?.Close(); }));
            doubleClick();
            Assert.Equal("File Convert", box);
            // Moving the file back lets the codec checks that run after the window closes find it.
            File.Move(moved, result);
        });
        Assert.Equal("webp", App.Codecs(Path.Combine(first, "a_converted.webp")));
        Assert.Equal("webp", App.Codecs(Path.Combine(second, "b_converted.webp")));
    }

    [Theory]
    [InlineData("a.png,b.jpeg", "webp,bmp,tiff,pdf")]
    [InlineData("a.mp4,b.wav", "mp3,m4a")]
    [InlineData("a.png,b.doc", "")]
    public void CommonFormatsAreTheTargetsOfEveryFile(string files, string common)
    {
        // Only formats every file can take remain in the list. A file with no targets at all
        // empties it.
        Assert.Equal(common, string.Join(",", (string[])App.Call("CommonFormats", new List<string>(files.Split(',')))));
    }
}
