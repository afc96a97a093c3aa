/*
 * Checks the round trip of notification links. A run prints a link whose 32-hex-digit token names
 * files in the per-user notifications folder. --open-result with that link reads those files back
 * and shows each result in its folder.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

// F5 to F8: notifications through NotifyResult.ps1 and the Windows PowerShell stand-in, and opening them.
public class NotifyTests
{
    /// <summary>
    /// This is the folder where the program writes its token files, under LocalApplicationData.
    /// </summary>
    static readonly string State = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "File Convert", "notifications");

    /// <summary>
    /// Matches only when the whole output is exactly one link line. Any other output gives an empty
    /// string, which the quick test counts as a failure.
    /// </summary>
    static string Token(string output) => Regex.Match(output, "^fileconvert-result://open/([0-9a-f]{32})\n$").Groups[1].Value;

    [Fact]
    public void NotifyResultPrintsLinkThatOpensTheResult()
    {
        string dir = App.Dir(), image = App.Image(dir);
        string token = Token(App.Run($"--notify-result \"{image}\"").Output);
        Assert.Equal(image, File.ReadAllText(Path.Combine(State, token + ".path")));
        Assert.Equal($"Explorer: {dir} -> a.png\n", App.Run("--open-result fileconvert-result://open/" + token).Output);
    }

    [Fact]
    public void QuickConvertsNotifiesAndKeepsItsTrayIcon()
    {
        string dir = App.Dir(), image = App.Image(dir);
        using (var process = App.Start(Path.Combine(App.Program, "FileConvert.exe"), $"--quick \"{image}\" jpg"))
        {
            Assert.NotEqual("", Token(process.StandardOutput.ReadLine() + "\n"));
            Assert.True(File.Exists(Path.Combine(dir, "a_converted.jpg")));
            // After a second the process must still be running, since it stays alive for its tray
            // icon. Kill then ends it so the test does not hang.
            Assert.False(process.WaitForExit(1000));
            process.Kill();
        }
    }

    [Fact]
    public void BatchQuickRecordsItemsSummaryAndErrorsAndOpensThemAll()
    {
        string first = App.Dir(), second = App.Dir(), bad = Path.Combine(first, "c.txt");
        File.WriteAllText(bad, "x");
        string[] files = { App.Image(first, "a.jpg"), App.Image(second, "b.bmp"), bad };
        string token = Token(App.Run($"--batch-quick png 300 \"{files[0]}\" \"{files[1]}\" \"{bad}\"").Output);
        // Only successful results go into .items, in input order. The failed text file is recorded
        // only in .errors.txt.
        Assert.Equal(new[] { Path.Combine(first, "a_converted.png"), Path.Combine(second, "b_converted.png") }, File.ReadAllLines(Path.Combine(State, token + ".items")));
        Assert.Equal("สำเร็จ 2 ไฟล์ • ไม่สำเร็จ 1 ไฟล์", File.ReadAllText(Path.Combine(State, token + ".summary")));
        Assert.StartsWith(bad + "\t", File.ReadAllText(Path.Combine(State, token + ".errors.txt")));
        string shown = App.Run("--open-result fileconvert-result://open/" + token).Output;
        Assert.Contains($"Explorer: {first} -> a_converted.png\n", shown);
        Assert.Contains($"Explorer: {second} -> b_converted.png\n", shown);
    }

    /// <summary>
    /// The rows cover a wrong scheme, a token of 16 rather than 32 hex digits, and a well-formed
    /// token with no stored files.
    /// </summary>
    [Theory]
    [InlineData("https://open/0123456789abcdef0123456789abcdef", "ลิงก์แจ้งเตือนไม่ถูกต้อง")]
    [InlineData("fileconvert-result://open/0123456789abcdef", "รหัสแจ้งเตือนไม่ถูกต้อง")]
    [InlineData("fileconvert-result://open/00000000000000000000000000000000", "ไม่พบข้อมูลไฟล์ของแจ้งเตือนนี้")]
    public void OpenResultRefusesBadLinks(string link, string message)
    {
        Assert.Equal(message, Assert.Throws<Exception>(() => App.Call("OpenNotification", link)).Message);
    }
}
