/*
 * Drives MainForm through its private members on a dedicated UI thread. The lazy Ui context starts
 * one STA thread that runs a message loop. OnUiThread posts each test body to that thread and
 * blocks the test thread until the body finishes, passing on any exception. Field and Call reach
 * private fields and methods by name with reflection, so renaming one of those members breaks
 * these tests at run time.
 */
using System.Reflection;
using System.Windows.Forms;
using ZenriRio.Launcher.Core;
using ZenriRio.Launcher.Core.Casc;
using ZenriRio.Launcher.Core.Settings;
using ZenriRio.Launcher.UI;

namespace ZenriRio.Launcher.Tests;

public class MainFormTests
{
    /// <summary>
    /// One STA thread with a Windows Forms message loop, as the program has; Mono's Windows Forms
    /// serves a single such thread per process.
    /// </summary>
    static readonly Lazy<SynchronizationContext> Ui = new(() =>
    {
        // Returns the UI thread's context, or the exception that stopped it from being created.
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            // Without a display this throws; the tests then fail instead of waiting for ever.
            try
            {
                var context = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(context);
                ready.SetResult(context);
            }
            catch (Exception e)
            {
                ready.SetException(e);
                return;
            }
            // Runs the message loop with no main form, so it keeps pumping for the whole test run.
            Application.Run();
        }) { IsBackground = true };
        // Windows Forms needs a single-threaded apartment on its UI thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks until the UI thread has set up its context; a failure is rethrown here, wrapped
        // in an AggregateException.
        return ready.Task.Result;
    });

    static void OnUiThread(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        // The async lambda continues on the UI context after each await, so the form is only ever
        // touched on that thread.
        Ui.Value.Post(async _ =>
        {
            try
            {
                await body();
                done.SetResult(true);
            }
            catch (Exception e)
            {
                done.SetException(e);
            }
        }, null);
        // GetResult rethrows the body's own exception, not an AggregateException, so assertion
        // failures show their own message.
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// GetField returns null for an unknown name, so a wrong name ends in a NullReferenceException.
    /// </summary>
    static T Field<T>(MainForm form, string name)
        => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>
    /// Calls a private instance method and returns whatever it returns, for example the Task of an
    /// async method.
    /// </summary>
    static object? Call(MainForm form, string name, params object?[] args)
        => typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, args);

    [Fact]
    public void StartupWithMatchingFilesEndsInPlay()
    {
        using var game = new TempDir();
        game.File("_retail_/Interface/AddOns/Guide/Guide.lua", "print('hi')");
        // The size of 11 equals the byte length of "print('hi')", the content written above.
        string manifest = game.File("manifest.json", """
            {"version":"3","files":[{"path":"_retail_/Interface/AddOns/Guide/Guide.lua",
             "hash":"c2d0a5e0790d97a015387a995c0d0b5eb3e88138466586fc980787c9b1731eb8","size":11}]}
            """);
        // The form reads its manifest from the file this variable names; the variable is cleared
        // in finally, because it is process-wide.
        Environment.SetEnvironmentVariable("MM_TEST_MANIFEST", manifest);
        try
        {
            OnUiThread(async () =>
            {
                using var form = new MainForm(game.Path);
                await (Task)Call(form, "RunStartupAsync")!;
                Assert.Equal("PLAY", Field<Control>(form, "_mainButton").Text);
                Assert.Equal("Game is up to date", Field<Label>(form, "_status").Text);
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("MM_TEST_MANIFEST", null);
        }
        // After the form is gone, the settings file in the game folder records the manifest
        // version that was completed.
        Assert.Equal("3", LauncherSettings.Load(LauncherPaths.SettingsFile(game.Path)).LastCompletedManifestVersion);
    }

    [Fact]
    public void StartupOutsideTheGameFolderAsksToRetry()
    {
        using var game = new TempDir();
        // An empty temp folder is not a game folder, so startup ends in the retry state.
        OnUiThread(async () =>
        {
            using var form = new MainForm(game.Path);
            await (Task)Call(form, "RunStartupAsync")!;
            Assert.Equal("RETRY", Field<Control>(form, "_mainButton").Text);
            Assert.StartsWith("Put ZenriRio.exe in your", Field<Label>(form, "_errorText").Text);
        });
    }

    [Fact]
    public void AFailedBackgroundDownloadIsShownAndPlayCanStillStopIt()
    {
        using var server = new LocalServer();
        using var game = new TempDir();
        // Two tier-1 blobs and no tier-0 ones.
        var (cdn, settings, _) = PrepareTests.Cdn(server, 0, 2);
        OnUiThread(async () =>
        {
            using var form = new MainForm(game.Path);
            // Reading Handle creates the window handle, which the form's BeginInvoke needs.
            _ = form.Handle;
            var service = new PredownloadService(Field<HttpClient>(form, "_web"), game.Path, cdn, settings);
            Assert.True(await service.LoadAsync(default, new Progress<PredownloadProgress>()));
            // Once the list is loaded, removing every body makes the archive requests fail with
            // 404, so the download fails.
            server.Files.Clear();
            // Sets the loaded service into the form's private field, so StartBackgroundDownload
            // uses it.
            typeof(MainForm).GetField("_predownload", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(form, service);
            Call(form, "StartBackgroundDownload");
            // ContinueWith waits for the download to finish without rethrowing its failure.
            await Field<Task>(form, "_downloadTask").ContinueWith(_ => { });
            // What Play does first.
            await (Task)Call(form, "StopDownloadAsync")!;
            // Runs what the failed download posted with BeginInvoke.
            Application.DoEvents();
            Assert.StartsWith("Downloading the game failed", Field<Label>(form, "_errorText").Text);
        });
    }

    [Fact]
    public void LoginNeedsEmailAndPassword()
    {
        using var game = new TempDir();
        OnUiThread(() =>
        {
            using var form = new MainForm(game.Path);
            // Only the email is filled in; the password stays empty.
            Field<ZenriRio.Launcher.UI.Drawing.FieldBox>(form, "_email").Input.Text = "player@zenririo.example";
            // The click handler is called directly, with the form as the sender.
            Call(form, "OnLoginClick", form, EventArgs.Empty);
            Assert.Equal("Enter your email and password.", Field<Label>(form, "_loginError").Text);
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void WindowPlacementComesBackOnTheNextStart()
    {
        using var game = new TempDir();
        OnUiThread(() =>
        {
            System.Drawing.Rectangle placed;
            using (var form = new MainForm(game.Path))
            {
                // The bounds are set before the handle exists; placed records what the window
                // really got once it was created.
                form.Bounds = new System.Drawing.Rectangle(40, 30, 1100, 700);
                _ = form.Handle;
                placed = form.Bounds;
                // Closing the form stores the placement that the next MainForm over the same game
                // folder restores.
                form.Close();
            }
            using (var form = new MainForm(game.Path))
                Assert.Equal(placed, form.Bounds);
            // The width survives unchanged, so the stored size is not clamped.
            Assert.Equal(1100, placed.Width);
            return Task.CompletedTask;
        });
    }
}
