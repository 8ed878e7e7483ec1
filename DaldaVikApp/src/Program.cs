using System.Runtime.InteropServices;
using DaldaVik.Conversion;
using DaldaVik.Platform;

namespace DaldaVik.App;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        LoadImageLibraries();
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StoreConfig.AppDataFolderName);
        var verb = args.FirstOrDefault(arg => arg.Equals("--convert-jpg", StringComparison.OrdinalIgnoreCase) ||
                                              arg.Equals("--convert-png", StringComparison.OrdinalIgnoreCase));
        if (verb is not null)
        {
            var format = verb.Equals("--convert-png", StringComparison.OrdinalIgnoreCase) ? OutputFormat.Png : OutputFormat.Jpeg;
            return ConvertFromExplorer(root, format, args.Where(arg => !arg.StartsWith("--", StringComparison.Ordinal)));
        }

        // A running tray owns the show event: hand the request to it instead of starting twice.
        if (EventWaitHandle.TryOpenExisting(@"Local\AllToJPG.Show", out var running))
        {
            using (running)
                if (!StartupRegistration.IsAutostart(args)) running.Set();
            return 0;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using var host = AppHost.Create(root, startWatcher: true);
        Application.Run(new TrayApplicationContext(host,
            openLicense: args.Contains("--license", StringComparer.OrdinalIgnoreCase),
            debugShowMenu: args.Contains("--debug-menu", StringComparer.OrdinalIgnoreCase),
            showWindow: StartupRegistration.IsShowSettings(args) || !StartupRegistration.IsAutostart(args)));
        return 0;
    }

    /// <summary>
    /// Under Mono: Magick.NET's native library carries its own GLib, cairo and FontConfig and exports
    /// them, while libgdiplus uses the system's. Whichever loads second binds to the other's copies
    /// and aborts the process. So libgdiplus loads first, and the Magick library is then opened so
    /// that it binds to its own copies.
    /// </summary>
    internal static void LoadImageLibraries()
    {
        if (Type.GetType("Mono.Runtime") is null) return;
        using (new Bitmap(1, 1)) { }
        var native = Path.Combine(AppContext.BaseDirectory, RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? "libMagick.Native-Q8-arm64.dll.so"
            : "libMagick.Native-Q8-x64.dll.so");
        const int Now = 2, DeepBind = 8;
        if (File.Exists(native)) dlopen(native, Now | DeepBind);
    }

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlopen(string file, int mode);

    /// <summary>
    /// Explorer's verbs: one process per selected file. RAW files to preview go to the running
    /// tray through the RAW inbox, or are converted here when no tray runs.
    /// </summary>
    private static int ConvertFromExplorer(string root, OutputFormat format, IEnumerable<string> paths)
    {
        using var host = AppHost.Create(root, startWatcher: false);
        var files = DroppedFiles.Collect(paths, host.Settings.ConvertPngAndGif);
        var raw = files.Where(path => host.Settings.PreviewRawBeforeConverting && SupportedFormats.IsRaw(path)).ToList();
        if (raw.Count > 0)
        {
            RawInbox.Add(root, raw.Select(path => new RawInboxItem(path, format)));
            if (EventWaitHandle.TryOpenExisting(@"Local\AllToJPG.RawInbox", out var inbox))
                using (inbox) inbox.Set();
            else
                host.RunRawBatch(RawInbox.Take(root));
        }

        var allConverted = true;
        foreach (var path in files.Except(raw))
            allConverted &= host.ConvertFile(path, format, notify: true).Success;
        return allConverted ? 0 : 1;
    }
}
