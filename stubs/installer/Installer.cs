// Stand-in for the installers that the simulator's software packages carry: an NSIS setup (started with no
// arguments: it shows its window, "<AssemblyTitle>", with a progress bar (msctls_progress32) through the user32
// stand-in, and at the end a "&Close" button, and ends when that is clicked), a .NET chain-installer setup or the
// program of an msi package (started quiet, "/q": no window). It does an installer's plain work: registers the
// product in the host's registry (Software\Microsoft\Windows\CurrentVersion\Uninstall\<AssemblyProduct>, with
// DisplayVersion = AssemblyFileVersion), writes that version into the file that the assembly metadata
// "VersionFile" names, if any (LLEAP's installer writes the service's PathToServerVerFile), and reports its
// progress: on the progress bar (0..30000), and, when started by the chain installer with "/pipe <file>", as
// 0..255 in that file. With the metadata "ExitCode" it fails halfway with that exit code, leaving its error in
// error.txt beside itself (a package runs from its module's folder, where that is the module's error file).
// A package's maker compiles it with a file of assembly attributes, e.g.
//   mcs -out:Foo.exe stubs/installer/Installer.cs attributes.cs
// Windows lists a process under its image's name, which the service looks for; Mono lists a managed program as
// its runtime, so the stand-in runs itself again, as its child, under a copy of the runtime named like its image.

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

static class Installer
{
    const int PBM_SETPOS = 0x0402, PBM_SETRANGE32 = 0x0406, WM_COMMAND = 0x0111, Steps = 10, Range = 30000;

    struct Message
    {
        public int hWnd, message, wParam, lParam, time, x, y;
    }

    [DllImport("user32.dll")]
    static extern int CreateWindowEx(int exStyle, string className, string windowName, int style, int x, int y, int width, int height, int parent, int menu, int instance, int param);

    [DllImport("user32.dll")]
    static extern int SendMessage(int hWnd, int msg, int wParam, int lParam);

    [DllImport("user32.dll")]
    static extern bool SetWindowText(int hWnd, string text);

    [DllImport("user32.dll")]
    static extern bool DestroyWindow(int hWnd);

    [DllImport("user32.dll")]
    static extern bool PeekMessage(out Message message, int hWnd, int min, int max, int remove);

    [DllImport("libc")]
    static extern int chmod(string path, int mode);

    [DllImport("libc")]
    static extern int readlink(string path, byte[] buffer, int size);

    static string Metadata(string key)
    {
        return Assembly.GetEntryAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;
    }

    static int Main(string[] args)
    {
        var image = Assembly.GetEntryAssembly().Location;
        var buffer = new byte[4096];
        var runtime = System.Text.Encoding.UTF8.GetString(buffer, 0, Math.Max(0, readlink("/proc/self/exe", buffer, buffer.Length)));
        if (runtime.Length > 0 && Path.GetFileName(runtime) != Path.GetFileName(image))
        {
            return RunUnderImageName(runtime, image, args);
        }

        var assembly = Assembly.GetEntryAssembly();
        var product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? Path.GetFileNameWithoutExtension(image);
        var title = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? product;
        var version = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "1.0.0.0";
        var exitCode = int.Parse(Metadata("ExitCode") ?? "0");
        var quiet = args.Any(a => a.Equals("/q", StringComparison.OrdinalIgnoreCase) || a.Equals("/quiet", StringComparison.OrdinalIgnoreCase));
        var pipe = Array.IndexOf(args, "/pipe") >= 0 ? args[Array.IndexOf(args, "/pipe") + 1] : null;

        int window = 0, bar = 0, close = 0;
        if (!quiet)
        {
            window = CreateWindowEx(0, "#32770", title, 0x10000000, 0, 0, 500, 400, 0, 0, 0, 0);
            bar = CreateWindowEx(0, "msctls_progress32", "", 0x50000000, 10, 100, 480, 20, window, 0, 0, 0);
            SendMessage(bar, PBM_SETRANGE32, 0, Range);
            close = CreateWindowEx(0, "Button", "Cancel", 0x50000000, 400, 360, 80, 25, window, 1, 0, 0);
        }

        for (int step = 1; step <= Steps; step++)
        {
            Thread.Sleep(300);
            if (exitCode != 0 && step > Steps / 2)
            {
                var error = product + " setup failed with exit code " + exitCode;
                Console.Error.WriteLine(error);
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(image), "error.txt"), error);
                if (window != 0)
                {
                    DestroyWindow(window);
                }
                return exitCode;
            }
            if (step == Steps / 2)
            {
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + product))
                {
                    key.SetValue("DisplayName", product);
                    key.SetValue("DisplayVersion", version);
                    key.SetValue("InstallSource", image);
                }
                if (!string.IsNullOrEmpty(Metadata("VersionFile")))
                {
                    File.WriteAllText(Metadata("VersionFile"), version);
                }
            }
            if (step == Steps && close != 0)
            {
                SetWindowText(close, "&Close");
            }
            if (bar != 0)
            {
                SendMessage(bar, PBM_SETPOS, Range * step / Steps, 0);
            }
            if (pipe != null)
            {
                File.WriteAllText(pipe, (255 * step / Steps).ToString());
            }
        }
        Console.WriteLine(product + " " + version + " installed");

        if (window != 0)
        {
            Message message;
            for (int i = 0; i < 1200 && !(PeekMessage(out message, window, 0, 0, 1) && message.message == WM_COMMAND && message.lParam == close); i++)
            {
                Thread.Sleep(100);
            }
            DestroyWindow(window);
        }
        return 0;
    }

    // Runs this image under a copy of the runtime named like it, as a child process, and gives its exit code.
    static int RunUnderImageName(string runtime, string image, string[] args)
    {
        var folder = Path.Combine(Path.GetTempPath(), "installer-" + Guid.NewGuid().ToString("N"));
        var named = Path.Combine(folder, Path.GetFileName(image));
        Directory.CreateDirectory(folder);
        try
        {
            File.Copy(runtime, named);
            chmod(named, 0x1ED);
            var arguments = string.Join(" ", new[] { image }.Concat(args).Select(a => "\"" + a + "\""));
            using (var process = Process.Start(new ProcessStartInfo(named, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
