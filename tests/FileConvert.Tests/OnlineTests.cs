/*
 * Calls the program's private online methods in-process through App.Call, plus one full
 * --check-online run. A local Python service started per test answers the requests and stores
 * reports in a fresh directory the test can inspect. The other tests check the validation rules
 * directly and expect each refusal as an Exception with a fixed message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// F11 to F13: the update check and the problem report against the service stand-in, and the rules they rest on.
public class OnlineTests
{
    sealed class Service : IDisposable
    {
        public readonly string Reports = App.Dir();
        readonly Process process;

        public Service()
        {
            process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(App.Stubs, "service.py")}\" \"{Reports}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Tests go on only after the service prints "serving". Dispose kills it and waits for
            // exit, so each test gets its own instance.
            Assert.Equal("serving", process.StandardOutput.ReadLine());
        }

        public void Dispose() { process.Kill(); process.WaitForExit(); }
    }

    /// <summary>
    /// Assert.Throws passes only for exactly Exception, not a subclass, and the message must match
    /// in full.
    /// </summary>
    static void Refused(string message, Action action) => Assert.Equal(message, Assert.Throws<Exception>(action).Message);

    [Fact]
    public void CheckOnlineWritesNullWhenNoUpdate()
    {
        string output = Path.Combine(App.Dir(), "out.json");
        using (new Service()) Assert.Equal(0, App.Run($"--check-online \"{output}\"", App.Dir()).Code);
        Assert.Equal("null", File.ReadAllText(output));
    }

    [Fact]
    public void ReportIsStoredWithDescriptionAttachmentAndLog()
    {
        string picture = App.Image(App.Dir());
        // Logging an error first gives the report a log to carry. The local path in that log must
        // come out as [local path].
        App.Call("LogOnlineError", new Exception(@"failed at C:\Users\me\a.png"));
        using (var service = new Service())
        {
            var report = (Dictionary<string, object>)App.Call("MakeReport", "  เปิดไฟล์ไม่ได้  ", "me@example.com", true, new[] { picture }, CancellationToken.None);
            // The body is serialized with the program's own static Json serializer, fetched by
            // reflection, so it matches what the program would send.
            byte[] body = Encoding.UTF8.GetBytes(((JavaScriptSerializer)App.Code.GetField("Json", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Serialize(report));
            var answer = (Dictionary<string, object>)App.Call("GetJson", "https://download.calmedex.example/fileconvert/api.php?action=report", CancellationToken.None, body);
            Assert.Equal(true, answer["ok"]);
            string stored = File.ReadAllText(Path.Combine(service.Reports, answer["id"] + ".json"));
            Assert.Contains("\"description\": \"เปิดไฟล์ไม่ได้\"", stored);
            Assert.Contains("\"name\": \"a.png\", \"data\": \"" + Convert.ToBase64String(File.ReadAllBytes(picture)) + "\"", stored);
            Assert.Contains("failed at [local path]", stored);
        }
    }

    [Fact]
    public void AutoCheckToggleIsKeptInPreferences()
    {
        string preferences = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "File Convert", "support", "preferences.json");
        App.Window(new string[0], form =>
        {
            var help = (ToolStripMenuItem)form.MainMenuStrip.Items[0];
            var auto = (ToolStripMenuItem)help.DropDownItems[1];
            // Each click flips the checkbox and must save the new state at once. Two clicks cover
            // both true and false, whatever the starting value.
            auto.PerformClick();
            Assert.Contains("\"autoCheck\":" + (auto.Checked ? "true" : "false"), File.ReadAllText(preferences));
            auto.PerformClick();
            Assert.Contains("\"autoCheck\":" + (auto.Checked ? "true" : "false"), File.ReadAllText(preferences));
            return System.Threading.Tasks.Task.CompletedTask;
        });
    }

    [Fact]
    public void AttachmentsAreLimitedInCountKindAndSize()
    {
        string dir = App.Dir(), picture = App.Image(dir), empty = Path.Combine(dir, "b.png"), text = Path.Combine(dir, "c.txt"), large = Path.Combine(dir, "d.mp4");
        File.WriteAllText(empty, "");
        File.WriteAllText(text, "x");
        // 15728641 is one byte over 15 × 1024 × 1024, the smallest size that breaks the 15 MB
        // limit.
        File.WriteAllBytes(large, new byte[15728641]);
        Refused("แนบได้สูงสุด 5 ไฟล์", () => App.Call("ValidateAttachments", (object)new[] { picture, picture, picture, picture, picture, picture }));
        // An empty file with a picture extension is refused the same way as a non-media file.
        Refused("กรุณาเลือกไฟล์รูปหรือวิดีโอที่รองรับ", () => App.Call("ValidateAttachments", (object)new[] { picture, empty }));
        Refused("กรุณาเลือกไฟล์รูปหรือวิดีโอที่รองรับ", () => App.Call("ValidateAttachments", (object)new[] { text }));
        Refused("ไฟล์แนบรวมต้องไม่เกิน 15 MB", () => App.Call("ValidateAttachments", (object)new[] { large }));
        // Six copies exceed the limit but five pass, so duplicate paths count separately.
        App.Call("ValidateAttachments", (object)new[] { picture, picture, picture, picture, picture });
    }

    [Fact]
    public void ManifestNeedsTheMakersSignature()
    {
        Assert.Null(App.Call("VerifyManifest", new Dictionary<string, object> { { "available", false } }));
        byte[] payload = Encoding.UTF8.GetBytes("{\"product\":\"calmedex-file-convert\",\"version\":\"9.0.0\"}");
        using (var other = new RSACryptoServiceProvider(2048))
        {
            // This key is freshly generated, so the signature is well formed but made with the
            // wrong key, and verification must fail.
            var envelope = new Dictionary<string, object> { { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(other.SignData(payload, "SHA256")) } };
            Refused("ลายเซ็นอัปเดตไม่ถูกต้อง", () => App.Call("VerifyManifest", envelope));
        }
    }

    [Fact]
    public void VersionsUrlsAndLogsFollowTheirRules()
    {
        Assert.Equal(new Version(3, 3, 0), App.Call("ParseVersion", "3.3.0"));
        Refused("รูปแบบเวอร์ชันไม่ถูกต้อง", () => App.Call("ParseVersion", "3.03.0"));
        App.Call("TrustedUrl", "https://download.calmedex.example/fileconvert/a.exe");
        // The refused URLs use plain http, another host, and a path that only shares the
        // fileconvert prefix.
        foreach (string url in new[] { "http://download.calmedex.example/fileconvert/a.exe", "https://other.example/fileconvert/a.exe", "https://download.calmedex.example/fileconvert-x/a.exe" })
            Refused("ปลายทางอัปเดตไม่ถูกต้อง", () => App.Call("TrustedUrl", url));
        // Paths become [local path]. Password and token values, given after either a colon or an
        // equals sign, become [redacted] after an equals sign.
        Assert.Equal("open [local path]\npassword=[redacted] token=[redacted]", App.Call("Redact", "open D:/work/a.png\npassword: hunter2 token=abc"));
    }
}
