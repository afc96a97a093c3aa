/*
 * Checks install, menu registration and removal by their effects. It runs the setup executable or
 * the program, then reads the resulting registry keys in their on-disk form through Key.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

// S1 install and S2 --extract with FileConvertSetup, and F10 --register / --unregister; each with a HOME
// of its own, so LocalApplicationData and Mono's registry are the test's.
public class SetupTests
{
    static readonly string Setup = Path.Combine(App.Repo, "out", "FileConvertSetup", "FileConvertSetup.exe");

    static string Key(string home, string key)
    {
        // The key path is lower-cased and uses forward slashes. A missing values.xml means the key
        // was never written or has been removed, and Key returns null.
        string values = Path.Combine(home, ".mono/registry/CurrentUser", key.Replace('\\', '/').ToLowerInvariant(), "values.xml");
        return File.Exists(values) ? File.ReadAllText(values) : null;
    }

    [Fact]
    public void ExtractLeavesEveryListedFileVerified()
    {
        string dir = Path.Combine(App.Dir(), "payload");
        Assert.Equal(0, App.Run($"--extract \"{dir}\"", App.Dir(), Setup).Code);
        // Each line holds a 64-character hash and two separator characters before the name, hence
        // Substring(66).
        string[] listed = File.ReadAllLines(Path.Combine(dir, "payload.sha256")).Select(line => line.Substring(66)).OrderBy(name => name).ToArray();
        Assert.Contains("FileConvert.exe", listed);
        Assert.Contains("Install.ps1", listed);
        // Every extracted file except the list itself must be listed, and every listed file must
        // exist. Both sides are sorted, so order does not matter.
        Assert.Equal(listed, Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(file => file.Substring(dir.Length + 1)).Where(name => name != "payload.sha256").OrderBy(name => name));
    }

    [Fact]
    public void SetupInstallsAndRegistersTheProgram()
    {
        string home = App.Dir(), installed = Path.Combine(home, ".local/share/File Convert");
        Assert.Equal(0, App.Run("", home, Setup).Code);
        // Values are stored XML-escaped, hence the &quot; around the quoted paths.
        Assert.Contains($"&quot;{installed}/FileConvert.exe&quot; --open-result &quot;%1&quot;", Key(home, @"Software\Classes\fileconvert-result\shell\open\command"));
        Assert.Contains("SubCommands", Key(home, @"Software\Classes\SystemFileAssociations\.png\shell\FileConvert"));
        Assert.Contains(">JPG<", Key(home, @"Software\Classes\SystemFileAssociations\.png\shell\FileConvert\shell\00"));
        string dir = App.Dir(), image = App.Image(dir);
        // Converting with the installed copy shows the install can actually run, not only that it
        // was registered.
        Assert.Equal(0, App.Run($"--convert \"{image}\" webp", home, Path.Combine(installed, "FileConvert.exe")).Code);
        Assert.Equal("webp", App.Codecs(Path.Combine(dir, "a_converted.webp")));
    }

    [Fact]
    public void RegisterWritesMenusAndHandlersThatUnregisterRemoves()
    {
        string home = App.Dir(), leaf = @"Software\Classes\SystemFileAssociations\.pdf\shell\FileConvert\shell\00\shell\01";
        // The id comes from MenuGuid for png, 3 and 600. The leaf under .pdf must carry both that
        // id and the 600 DPI label.
        string id = ((Guid)App.Call("MenuGuid", "png", 3, 600)).ToString("B"), handler = @"Software\Classes\CLSID\" + id + @"\InprocServer32";
        Assert.Equal(0, App.Run("--register", home).Code);
        Assert.Contains("600 DPI", Key(home, leaf));
        Assert.Contains(id, Key(home, leaf));
        Assert.Contains("FileConvertShell-v32.dll", Key(home, handler));
        Assert.Contains(">MP3<", Key(home, @"Software\Classes\SystemFileAssociations\.wav\shell\FileConvert\shell\00"));
        Assert.Equal(0, App.Run("--unregister", home).Code);
        Assert.Null(Key(home, leaf));
        Assert.Null(Key(home, handler));
        Assert.Null(Key(home, @"Software\Classes\fileconvert-result"));
    }
}
