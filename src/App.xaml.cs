using System.IO;
using System.IO.Pipes;
using System.Windows;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using SessionsPro.Core;

namespace SessionsPro.App;

public partial class App : Application
{
    // One copy of the app per (user, session).  A second double-click hands its
    // arguments to the copy that is already there and exits.
    static readonly string PipeName = SingleInstance.PipeName(CurrentUserSid(), CurrentSessionId());

    Mutex? _mutex;
    AppController? _controller;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The watcher run exits before the mutex, so it never counts as the single instance and
        // never blocks or forwards to the tray copy.
        if (e.Args.Contains("--watch-preview"))
        {
            _ = RunPreviewWatcherAsync();
            return;
        }
        var args = ActivationArguments(e.Args);

        // The mutex decides who is first; the pipe only carries arguments. A second launch that
        // loses here must still find the pipe, so the first instance opens it right after starting
        // the controller.
        _mutex = new Mutex(true, @"Local\SessionsProForCursor.SingleInstance", out var first);
        if (!first)
        {
            // Hand our arguments to the copy that is already there and exit.
            ForwardToFirstInstance(args);
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (_, ex) =>
        {
            Log.Write("unhandled: " + ex.Exception);
            // Marking it handled keeps the dispatcher running; without it any unhandled UI
            // exception would end the tray app.
            ex.Handled = true;   // keep background app alive enough to log
        };

        _controller = new AppController();
        _controller.Start(args);
        _ = ListenForActivationsAsync();
    }

    async Task RunPreviewWatcherAsync()
    {
        try { await PreviewWatcher.RunAsync(); }
        catch (Exception ex) { Log.Write("preview checker: " + ex); }
        finally { Shutdown(); }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _controller?.Dispose();
        _mutex?.Dispose();
        base.OnExit(e);
    }

    // ---- MSIX activation ------------------------------------------------

    static string[] ActivationArguments(string[] args)
    {
        try
        {
            // Throws outside a package, which the catch below turns into plain argv.
            return AppInstance.GetActivatedEventArgs() switch
            {
                // Start at sign-in carries no protocol data.
                IStartupTaskActivatedEventArgs => args.Append("--background").ToArray(),
                // The cursorsessions: protocol URI arrives here.
                IProtocolActivatedEventArgs p => args.Append(p.Uri.AbsoluteUri).ToArray(),
                _ => args,
            };
        }
        catch (Exception)
        {
            return args;   // running outside MSIX (development); argv is enough
        }
    }

    // ---- Single instance (named pipe, per user+session) -----------------

    static string? CurrentUserSid()
    {
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return identity.User?.Value;
        }
        catch (Exception) { return null; }   // no user SID in hand: per-session pipe
    }

    static int CurrentSessionId()
    {
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        return process.SessionId;
    }

    static void ForwardToFirstInstance(string[] args)
    {
        try
        {
            using var client = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Three seconds covers the window between the first instance taking the mutex and
            // creating its pipe server; a timeout is logged and this copy exits anyway.
            client.Connect(timeout: 3000);

            // The pipe's server is the first instance.  AllowSetForegroundWindow lets it raise
            // its window: Win32 only grants foreground rights to the process
            // the user last used input in, and a second double-click is not
            // input that process has seen.
            if (Native.GetNamedPipeServerProcessId(client.SafePipeHandle, out var serverPid)
                && serverPid != 0)
            {
                Native.AllowSetForegroundWindow((int)serverPid);
            }

            using var writer = new StreamWriter(client);
            // An empty argument list becomes --show, so a bare second double-click still raises
            // the main window.
            writer.Write(string.Join("\n", args is [] ? ["--show"] : args));
        }
        catch (Exception ex) { Log.Write("forward to first instance failed: " + ex.Message); }
    }

    async Task ListenForActivationsAsync()
    {
        while (true)
        {
            try
            {
                // A new server per connection: with one instance allowed, each client is read to
                // the end, then the stream is disposed and the loop waits again.
                using var server = new NamedPipeServerStream(
                    PipeName, PipeDirection.In, maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync();
                using var reader = new StreamReader(server);
                var args = (await reader.ReadToEndAsync()).Split('\n',
                    StringSplitOptions.RemoveEmptyEntries);
                // The pipe loop runs off the UI thread, so the controller is called on the
                // dispatcher.
                Dispatcher.Invoke(() => _controller?.HandleArguments(args, fromSecondLaunch: true));
            }
            catch (Exception ex)
            {
                Log.Write("activation pipe: " + ex.Message);
                // The delay stops a persistent pipe error from spinning this loop.
                await Task.Delay(1000);
            }
        }
    }
}
