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
    // How long a program run or a window may take before its test fails.
    static readonly TimeSpan Bound = TimeSpan.FromMinutes(1);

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
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            if (process.WaitForExit((int)Bound.TotalMilliseconds)) return (process.ExitCode, output.Result);
            process.Kill();
            throw new TimeoutException(args + ": the program did not end within a minute, such as on a message box of its error");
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

    // Xvfb resets when its last client leaves, as each program a test runs does, and a display opened
    // during the reset fails; WinForms then fails for the whole process. So this process first opens a
    // display of its own, past any reset, and keeps it open: while it is, Xvfb does not reset.
    [DllImport("libX11")] static extern IntPtr XOpenDisplay(string name);

    static Control UI()
    {
        if (ui != null) return ui;
        for (int tries = 0; tries < 50 && XOpenDisplay(null) == IntPtr.Zero; tries++) Thread.Sleep(100);
        Exception error = null;
        var ready = new ManualResetEvent(false);
        var thread = new Thread(() =>
        {
            try { var control = new Control(); control.CreateControl(); ui = control; } catch (Exception e) { error = e; }
            ready.Set();
            if (error == null) Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        if (!ready.WaitOne(Bound)) throw new TimeoutException("The UI thread made no control within a minute");
        if (error != null) throw new Exception("The UI thread made no control", error);
        return ui;
    }

    // Creates the main window as Main does, runs work once it is shown, then closes it; a window that
    // does not show or close within a minute fails the test.
    public static void Window(string[] files, Func<Form, Task> work)
    {
        Exception error = null;
        bool shown = false;
        var closed = new ManualResetEvent(false);
        UI().BeginInvoke((Action)(() =>
        {
            var form = (Form)Activator.CreateInstance(Code, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { files }, null);
            form.Shown += async delegate
            {
                shown = true;
                try { await work(form); } catch (Exception e) { error = e; }
                form.Close();
            };
            form.FormClosed += delegate { closed.Set(); };
            form.Show();
        }));
        if (!closed.WaitOne(Bound)) throw new TimeoutException(shown ? "The window did not close within a minute" : "The window did not show within a minute");
        if (error != null) throw error;
    }
}
