using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using DeniedGroundLauncher;

/// <summary>
/// Drives LauncherForm on one UI thread (the X display comes from xvfb-run), with its
/// state file in a temp folder and its private members reached by reflection.
/// </summary>
public static class Ui
{
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    private static Exception? failure;
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> work = new();
    private static readonly List<System.Windows.Forms.Timer> timers = new();
    private static Thread? thread;

    /// <summary>
    /// Runs body on the one UI thread that all tests share, as the launcher has one: Mono's
    /// Windows Forms keeps posting to the thread that first created a control.
    /// </summary>
    public static void Run(Action body)
    {
        lock (work)
        {
            if (thread is null)
            {
                thread = new Thread(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    while (true) { if (work.TryTake(out var next, 10)) next(); else Application.DoEvents(); }
                }) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
        }
        failure = null;
        using var done = new ManualResetEventSlim();
        work.Add(() =>
        {
            try { body(); } catch (Exception ex) { failure ??= ex; }
            // A dialog that a test waited for and that never showed must not catch the next test's.
            foreach (var timer in timers) timer.Dispose();
            timers.Clear(); done.Set();
        });
        Assert.True(done.Wait(TimeSpan.FromMinutes(3)), "The UI thread did not finish.");
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Writes state to launcher.json in folder, then opens a launcher that reads it.</summary>
    public static LauncherForm Open(string folder, LauncherState state)
    {
        File.WriteAllText(Path.Combine(folder, "launcher.json"), JsonSerializer.Serialize(state));
        return Restart(folder);
    }

    public static LauncherForm Restart(string folder)
    {
        var form = new LauncherForm();
        typeof(LauncherForm).GetField("statePath", Private)!.SetValue(form, Path.Combine(folder, "launcher.json"));
        Call(form, "LoadState");
        return form;
    }

    public static object? Call(object target, string name, params object?[] args) => target.GetType().GetMethod(name, Private)!.Invoke(target, args);
    public static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, Private)!.GetValue(target)!;
    public static string Status(LauncherForm form) => Field<Label>(form, "status").Text;
    public static LauncherState State(LauncherForm form) => Field<LauncherState>(form, "state");
    public static LauncherState Saved(string folder) => JsonSerializer.Deserialize<LauncherState>(File.ReadAllText(Path.Combine(folder, "launcher.json")))!;

    /// <summary>Processes the UI thread's messages until the condition holds.</summary>
    public static void Until(Func<bool> condition, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "Timed out waiting on the launcher.");
            Application.DoEvents(); Thread.Sleep(5);
        }
    }

    /// <summary>Waits for a Task returned by one of the form's async methods and rethrows its fault.</summary>
    public static void Wait(object? task)
    {
        Until(() => ((Task)task!).IsCompleted, 120);
        ((Task)task!).GetAwaiter().GetResult();
    }

    /// <summary>Once a form with this caption shows, acts on it as its user would; a failed assert closes it.</summary>
    public static void WhenShown(string caption, Action<Form> act)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timers.Add(timer);
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == caption && f.Visible);
            if (form is null) return;
            timer.Dispose();
            try { act(form); } catch (Exception ex) { failure ??= ex; form.Close(); }
        };
        timer.Start();
    }

    public static void Click(Control parent, string text) => Controls(parent).OfType<Button>().Single(b => b.Text == text).PerformClick();
    public static IEnumerable<Control> Controls(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
}
