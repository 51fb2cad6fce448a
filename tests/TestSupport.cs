using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;

// Windows Forms runs one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class TestSupport
{
    private static readonly BlockingCollection<Action> Work = new();

    /// <summary>
    /// One STA thread runs every window test, where awaited work comes back through the Windows
    /// Forms message loop: Mono's WinForms keeps its marshalling on the first thread that used it.
    /// </summary>
    static TestSupport()
    {
        Thread thread = new(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (Action action in Work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void OnUiThread(Action body)
    {
        Exception? error = null;
        using ManualResetEventSlim done = new();
        Work.Add(() =>
        {
            try
            {
                body();
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                done.Set();
            }
        });
        done.Wait();
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>Processes window messages until the condition holds, for at most 30 seconds.</summary>
    public static void Until(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition() && watch.Elapsed.TotalSeconds < 30)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }

        Assert.True(condition());
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    public static object? Call(object owner, string name, params object[] arguments) =>
        owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(owner, arguments);

    /// <summary>The control under the parent that shows the text, as a user finds it.</summary>
    public static T Find<T>(Control parent, string text) where T : Control =>
        Descendants(parent).OfType<T>().First(control => control.Text == text);

    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));

    public static string TempDirectory()
    {
        string directory = Path.Combine(Path.GetTempPath(), "mz700-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }
}
