using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Runs the built programs as a user would, and reaches the program's own code where no command shows it.
static class App
{
    public static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
    public static readonly string Program = Path.Combine(Repo, "out", "FileConvert");
    public static readonly string Stubs = Path.Combine(Repo, "stubs");
    public static readonly Type Code = Assembly.Load("FileConvert").GetType("FileConvert");

    static string FindRepo(string dir) => File.Exists(Path.Combine(dir, "FileConvert.slnx")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/')));

    public static string Dir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "fct-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Starts an exe under Mono from stubs/, as README does; home, when given, is the process's own HOME.
    public static Process Start(string exe, string args, string home = null)
    {
        var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Stubs };
        if (home != null) info.EnvironmentVariables["HOME"] = home;
        return Process.Start(info);
    }

    public static (int Code, string Output) Run(string args, string home = null, string exe = null)
    {
        using (Process process = Start(exe ?? Path.Combine(Program, "FileConvert.exe"), args, home))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }

    public static string Tool(string name, string args)
    {
        using (Process process = Process.Start(new ProcessStartInfo(name, args) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new Exception(name + " " + args + " failed");
            return output;
        }
    }

    // Makes a media file with FFmpeg's own sources, e.g. Make(dir, "a.png", "-f lavfi -i testsrc=size=300x150 -frames:v 1").
    public static string Make(string dir, string name, string input)
    {
        string path = Path.Combine(dir, name);
        Tool("ffmpeg", "-loglevel error -y " + input + " \"" + path + "\"");
        return path;
    }

    public static string Image(string dir, string name = "a.png") => Make(dir, name, "-f lavfi -i testsrc=size=300x150 -frames:v 1");

    public static string Codecs(string path) => Tool("ffprobe", "-v error -show_entries stream=codec_name -of csv=p=0 \"" + path + "\"").Trim();

    [DllImport("libc")] static extern int dup(int fd);
    [DllImport("libc")] static extern int dup2(int fd, int target);
    [DllImport("libc")] static extern int open(string path, int flags, int mode);
    [DllImport("libc")] static extern int close(int fd);

    // What this process prints on standard output while action runs, such as the Explorer stand-in's lines.
    public static string Stdout(Action action)
    {
        string file = Path.GetTempFileName();
        int saved = dup(1), fd = open(file, 0x241, 420);
        dup2(fd, 1);
        close(fd);
        try { action(); }
        finally { dup2(saved, 1); close(saved); }
        return File.ReadAllText(file);
    }

    public static object Call(string method, params object[] args)
    {
        try { return Code.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    public static T Field<T>(object target, string name) => (T)Code.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

    // Every window runs on one thread that lives as long as the tests: Mono posts each await continuation
    // of a window to the first thread that made a control.
    static Control ui;

    static Control UI()
    {
        if (ui != null) return ui;
        var ready = new ManualResetEvent(false);
        var thread = new Thread(() => { ui = new Control(); ui.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.WaitOne();
        return ui;
    }

    // Creates the main window as Main does, runs work once it is shown, then closes it.
    public static void Window(string[] files, Func<Form, Task> work)
    {
        Exception error = null;
        var closed = new ManualResetEvent(false);
        UI().BeginInvoke((Action)(() =>
        {
            var form = (Form)Activator.CreateInstance(Code, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { files }, null);
            form.Shown += async delegate
            {
                try { await work(form); } catch (Exception e) { error = e; }
                form.Close();
            };
            form.FormClosed += delegate { closed.Set(); };
            form.Show();
        }));
        closed.WaitOne();
        if (error != null) throw error;
    }
}
