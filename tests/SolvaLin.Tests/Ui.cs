using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using Xunit;

// Every test that opens a window runs on the one UI thread, and they share the settings file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolvaLin.Tests;

/// <summary>
/// Runs window code on one thread with a message loop, as the program does, and points the
/// settings and recent-files folders at a temporary home so the user's own stay untouched.
/// </summary>
internal static class Ui
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "solvalin-tests-" + Guid.NewGuid().ToString("N"));
    private static readonly BlockingCollection<Action> Queue = new();

    /// <summary>Captions of the modal dialogs answered by <see cref="Answer"/>.</summary>
    public static readonly List<string> Dialogs = new();

    static Ui()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        // The once-a-day site visit on closing is marked as done, so no test opens a browser.
        var stamp = Path.Combine(Home, "data", "SolvaLin", "last_site_open.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(stamp)!);
        File.WriteAllText(stamp, DateTime.UtcNow.ToString("o"));
        var thread = new Thread(() => { foreach (var action in Queue.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action action)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Queue.Add(() =>
        {
            try { action(); }
            catch (Exception e) { error = e; }
            finally { done.Set(); }
        });
        done.Wait();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>Pumps the message loop until the condition holds.</summary>
    public static void WaitFor(Func<bool> condition, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "timed out waiting for " + what);
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Answers every modal dialog with the given result while the returned timer runs.</summary>
    public static IDisposable Answer(DialogResult result)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                Dialogs.Add(f.Text);
                f.DialogResult = result;
            }
        };
        timer.Start();
        return timer;
    }

    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in All(c)) yield return d;
        }
    }

    public static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
        All(root).OfType<T>().First(c => match == null || match(c));

    /// <summary>The X range the first chart panel under root shows.</summary>
    public static (double Min, double Max) ViewX(Control root)
    {
        var limits = Find<ScottPlot.WinForms.FormsPlot>(root).Plot.Axes.GetLimits();
        return (limits.Left, limits.Right);
    }

    /// <summary>Calls a protected On… event method, as the window system would.</summary>
    public static void Raise(object target, string method, EventArgs args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
            null, new[] { args.GetType() }, null)!.Invoke(target, new object[] { args });

    public static string WriteLog(string name, string text, Encoding? encoding = null)
    {
        var path = Path.Combine(Home, "logs", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text, encoding ?? new UTF8Encoding(false));
        return path;
    }

    /// <summary>A Honda-style log: preamble, "Time" header, units row, then rows of a rising RPM.</summary>
    public static string HondaLog(int rows = 200)
    {
        var sb = new StringBuilder("Datalog export\nECU: test\n\nTime,RPM,MAP,ECT,AFR\ns,rpm,kPa,°C,-\n");
        for (int i = 0; i < rows; i++)
            sb.Append(FormattableString.Invariant($"{i * 0.1:0.0},{1000 + i * 20},{30 + i % 60},{80 + i % 5},{14.7 - i % 3 * 0.1:0.0}\n"));
        return sb.ToString();
    }
}
