using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using IEC60870;
using Xunit;

// IEC, UserEntries, PointView and EventLog are static: no two tests may run at once
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Ui
{
    private static Form1 Main;

    // The main window as Program.Main builds it, shown. The views share static parts (EventLog,
    // PointView, IEC), so there is one window for the whole run; each test gets it back idle,
    // docked, with start settings and empty grids.
    public static Form1 Start()
    {
        if (Main == null)
        {
            Main = new Form1();
            Main.Show();
        }
        Main.StopCommunication();
        Main.DockAllToolStripMenuItem.PerformClick();
        Main.OneSecondTimer.Start();
        AnswerDialogs(DialogResult.OK);
        Main.NewToolStripMenuItem.PerformClick();           // every setting back to its start value, both grids empty
        Pump(100);
        return Main;
    }

    public static void Pump(int Milliseconds = 50)
    {
        DateTime End = DateTime.Now.AddMilliseconds(Milliseconds);
        do
        {
            Application.DoEvents();
            Thread.Sleep(5);
        } while (DateTime.Now < End);
    }

    public static bool PumpUntil(Func<bool> Condition, int Milliseconds = 5000)
    {
        DateTime End = DateTime.Now.AddMilliseconds(Milliseconds);
        while (DateTime.Now < End)
        {
            Application.DoEvents();
            if (Condition())
                return true;
            Thread.Sleep(5);
        }
        return Condition();
    }

    // Answer the next modal dialogs, in order: each action fills one dialog, which then closes with Result.
    // Returns the titles of the dialogs answered.
    public static List<string> AnswerDialogs(DialogResult Result, params Action<Form>[] Fill)
    {
        var Titles = new List<string>();
        var Pending = new Queue<Action<Form>>(Fill.Length == 0 ? new Action<Form>[] { null } : Fill);
        var Timer = new System.Windows.Forms.Timer { Interval = 50 };
        Timer.Tick += (s, e) =>
        {
            Form Dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
            if (Dialog == null)
                return;
            Titles.Add(Dialog.Text);
            Pending.Dequeue()?.Invoke(Dialog);
            Dialog.DialogResult = Result;
            if (Pending.Count == 0)
                Timer.Stop();
        };
        Timer.Start();
        return Titles;
    }

    // A pty pair from socat: the line between two serial ends, at the paths A and B
    public static Process Line(string A, string B)
    {
        File.Delete(A);
        File.Delete(B);
        Process Socat = Process.Start("socat", "pty,raw,echo=0,link=" + A + " pty,raw,echo=0,link=" + B);
        Assert.True(PumpUntil(() => File.Exists(A) && File.Exists(B)));
        return Socat;
    }

    public static T Find<T>(Control Parent, Func<T, bool> Match = null) where T : Control
    {
        foreach (Control c in Parent.Controls)
        {
            if (c is T t && (Match == null || Match(t)))
                return t;
            T Inner = Find(c, Match);
            if (Inner != null)
                return Inner;
        }
        return null;
    }
}
