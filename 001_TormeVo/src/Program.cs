/*
 * Entry point that keeps one running instance per user session. A named mutex detects a second
 * launch, and that launch signals a named event so the running instance shows its window, unless
 * the second launch was silent. --shutdown or --stop instead posts to the running instance's local
 * /api/shutdown endpoint and exits. A background thread in the first instance waits on the event
 * and opens the window on the UI thread.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TormeVo;

internal static class Program
{
    private const string MutexName = "Local\\FenroDexPrintManager_Singleton_v1";
    private const string ShowEventName = "Local\\FenroDexPrintManager_ShowUI_v1";

    [STAThread]
    static void Main(string[] args)
    {
        // Makes legacy code-page encodings available to the rest of the process.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        if (args.Any(a => a.Equals("--shutdown", StringComparison.OrdinalIgnoreCase) || a.Equals("--stop", StringComparison.OrdinalIgnoreCase)))
        {
            TryRequestShutdown();
            return;
        }

        bool launchedSilently = args.Any(a => a.Equals("--background", StringComparison.OrdinalIgnoreCase) 
                                           || a.Equals("--tray", StringComparison.OrdinalIgnoreCase) 
                                           || a.Equals("--silent", StringComparison.OrdinalIgnoreCase));

        // The mutex is held until Main returns, which is after Application.Run ends, so the
        // instance counts as running for its whole lifetime.
        using var mutex = new Mutex(true, MutexName, out bool isNewInstance);
        if (!isNewInstance)
        {
            if (!launchedSilently)
            {
                try
                {
                    using var showEvent = EventWaitHandle.OpenExisting(ShowEventName);
                    showEvent.Set();
                }
                catch { }
            }
            return;
        }

        ApplicationConfiguration.Initialize();

        var mainForm = new PrintManagerForm(launchedSilently);

        // Auto-reset, so each Set from a second launch produces exactly one ShowMainWindow call.
        var showEventSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        var watcherThread = new Thread(() =>
        {
            try
            {
                while (!mainForm.IsDisposed)
                {
                    // The one-second timeout lets the loop re-check IsDisposed and stop after the
                    // form closes.
                    bool signaled = showEventSignal.WaitOne(1000);
                    if (signaled && !mainForm.IsDisposed)
                    {
                        try { mainForm.BeginInvoke(new Action(() => mainForm.ShowMainWindow())); }
                        catch { }
                    }
                }
            }
            catch { }
        })
        {
            IsBackground = true,
            Name = "PrintManagerShowSignalWatcher"
        };
        watcherThread.Start();

        Application.Run(mainForm);
        showEventSignal.Dispose();
    }

    private static void TryRequestShutdown()
    {
        try
        {
            // The short timeout keeps a stop request from hanging. Errors are swallowed, so
            // stopping when nothing is running simply exits.
            using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(1200) };
            using var content = new StringContent("{}", Encoding.UTF8, "application/json");
            client.PostAsync($"http://127.0.0.1:{LocalPrintHttpServer.DefaultPort}/api/shutdown", content)
                  .GetAwaiter()
                  .GetResult();
        }
        catch { }
    }
}
