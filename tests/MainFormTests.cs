/*
 * Tests MainForm end to end: one RunningProgram shared by the test class starts the real program
 * and finds its visible window, and each test reaches the form's private controls by reflection.
 * Every read or write of a control goes through Invoke on the UI thread, and most tests first wait
 * until the form is idle. RefreshWithConnection opens a loopback TCP connection owned by the test
 * process, clicks btnClose and returns the listed rows. Clicks that may show a modal box are
 * queued with BeginInvoke, and CloseMessageBox then closes that box from the test thread.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Starts the program through its entry point on a thread of its own, as its users start it,
/// and closes its window after the last test.
/// </summary>
public sealed class RunningProgram : IDisposable
{
    public readonly MainForm Form;

    public RunningProgram()
    {
        // Application.Run blocks inside the entry point until the window closes, so this thread
        // stays the form's owner.
        Thread ui = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, null));
        // The STAThread attribute on Main has no effect when Main is invoked on another thread, so
        // the apartment must be set before Start.
        ui.SetApartmentState(ApartmentState.STA);
        // A background thread cannot keep the test process alive if the window is never closed.
        ui.IsBackground = true;
        ui.Start();
        // InvokeRequired is true only for a form owned by another thread, which excludes any form
        // created on the test thread; Visible waits until it is shown.
        Form = MainFormTests.WaitFor(() => Application.OpenForms.OfType<MainForm>().FirstOrDefault(form => form.InvokeRequired && form.Visible));
    }

    public void Dispose()
    {
        // Closing the main form ends Application.Run, so the entry point returns and the UI thread
        // finishes.
        Form.Invoke((Action)Form.Close);
    }
}

public class MainFormTests : IClassFixture<RunningProgram>, IDisposable
{
    private readonly MainForm form;
    /// <summary>
    /// Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
    /// </summary>
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

    public MainFormTests(RunningProgram program)
    {
        form = program.Form;
    }

    public void Dispose()
    {
        listener.Stop();
    }

    /// <summary>
    /// Polls every 100 ms for up to 60 seconds until the result differs from default; for bool,
    /// false counts as not found, so WaitFor(Idle) waits for true, and a timeout fails the test.
    /// </summary>
    public static T WaitFor<T>(Func<T> found)
    {
        Stopwatch watch = Stopwatch.StartNew();
        T value = found();
        while (Equals(value, default(T)) && watch.Elapsed < TimeSpan.FromSeconds(60))
        {
            Thread.Sleep(100);
            value = found();
        }
        Assert.NotEqual(default(T), value);
        return value;
    }

    private T OnUi<T>(Func<T> read)
    {
        // Invoke blocks until the delegate has run on the UI thread and returns its result boxed.
        return (T)form.Invoke(read);
    }

    private T Part<T>(string name)
    {
        return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    private bool Idle()
    {
        // All three checks run in one UI call, so they describe the same moment.
        return OnUi(() => !Part<BackgroundWorker>("btsCollect").IsBusy && Part<Button>("btnClose").Enabled && Part<Button>("btnInternet").Enabled);
    }

    /// <summary>Clicks a button without waiting for it, since it may show a modal message box.</summary>
    private void Click(string button)
    {
        WaitFor(Idle);
        // Invoke would block until a modal box shown by the click closes; BeginInvoke queues the
        // click and returns at once.
        form.BeginInvoke((Action)Part<Button>(button).PerformClick);
    }

    /// <summary>Waits for a message box, closes it and returns its caption.</summary>
    private string CloseMessageBox()
    {
        // Any open form other than the main window is taken to be the message box.
        Form box = WaitFor(() => OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != form)));
        return OnUi(() => { box.Close(); return box.Text; });
    }

    private void SetStates(bool established, bool listening)
    {
        OnUi(() => Part<ToolStripMenuItem>("cmsEstabl").Checked = established);
        OnUi(() => Part<ToolStripMenuItem>("cmsListening").Checked = listening);
    }

    /// <summary>Refreshes with the test's own connection open; returns each row's texts.</summary>
    private string[][] RefreshWithConnection()
    {
        // The connection stays open until the rows have been read, because the using blocks close
        // both ends only afterwards.
        listener.Start();
        using (TcpClient client = new TcpClient())
        {
            client.Connect((IPEndPoint)listener.LocalEndpoint);
            using (TcpClient accepted = listener.AcceptTcpClient())
            {
                // Writing and reading 4096 bytes makes the connection carry data before the
                // refresh.
                client.GetStream().Write(new byte[4096], 0, 4096);
                accepted.GetStream().Read(new byte[4096], 0, 4096);
                WaitFor(Idle);
                // Waiting before the click and again after it means the rows come from a refresh
                // that has finished.
                OnUi(() => { Part<Button>("btnClose").PerformClick(); return true; });
                WaitFor(Idle);
                return OnUi(() => Part<ListView>("lvResult").Items.Cast<ListViewItem>()
                    .Select(item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text).ToArray()).ToArray());
            }
        }
    }

    private bool OfListener(string[] row)
    {
        string port = ":" + ((IPEndPoint)listener.LocalEndpoint).Port;
        // The listening socket and the accepted socket both have the listener's port as their
        // local end, and the client has it as its remote end, so each of their rows matches.
        return row[3].EndsWith(port) || row[4].EndsWith(port);
    }

    [Fact]
    public void StartOpensTheWindow()
    {
        Assert.Equal("Network Latency Inspector", OnUi(() => form.Text));
        Assert.True(OnUi(() => form.Visible));
    }

    [Fact]
    public void LoadShowsTheBandwidthOfAnUpAdapter()
    {
        string shown = WaitFor(() =>
        {
            string text = OnUi(() => Part<Label>("lbBandwidth").Text);
            return text.Contains("Download:") ? text : null;
        });
        Assert.Matches(@"^\S+ - \d+Mb\s+Download:-?\d+Kbps    Upload:-?\d+Kbps", shown);
    }

    [Fact]
    public void RefreshListsTheTestsConnection()
    {
        string[][] rows = RefreshWithConnection();
        // The connection belongs to the test process, so its rows carry that process's name.
        Assert.Contains(rows, row => row[0] == Process.GetCurrentProcess().ProcessName && row[2] == "ESTABLISHED" && OfListener(row));
    }

    [Fact]
    public void EstablishedRowCarriesRoundTripTimes()
    {
        string[] row = RefreshWithConnection().First(candidate => candidate[2] == "ESTABLISHED" && OfListener(candidate));
        Assert.True(row.Length >= 9);
        // Columns 5 to 8 must parse as whole numbers; the text is passed as the message so that a
        // failure shows it.
        Assert.All(row.Skip(5).Take(4), rtt => Assert.True(long.TryParse(rtt, out _), rtt));
    }

    [Fact]
    public void StateFilterListsOnlyTheCheckedStates()
    {
        try
        {
            SetStates(false, true);
            string[][] rows = RefreshWithConnection();
            // With only listening checked, the listener's own row must appear and no established
            // rows may appear.
            Assert.Contains(rows, row => row[2] == "LISTENING" && OfListener(row));
            Assert.DoesNotContain(rows, row => row[2] == "ESTABLISHED");

            SetStates(false, false);
            Click("btnClose");
            // With no state checked, the click shows a "None selected" box instead of refreshing,
            // and the form must then be idle again.
            Assert.Equal("None selected", CloseMessageBox());
            Assert.True(Idle());
        }
        finally
        {
            // Restores established checked and listening unchecked, which the other tests'
            // refreshes rely on, even when an assertion fails.
            SetStates(true, false);
        }
    }

    [Fact]
    public void HeaderClickSortsNumbersAsNumbersAndAgainReverses()
    {
        ListView list = Part<ListView>("lvResult");
        MethodInfo columnClick = typeof(ListView).GetMethod("OnColumnClick", BindingFlags.NonPublic | BindingFlags.Instance);
        Func<int, string[]> clickAndRead = column => OnUi(() =>
        {
            // OnColumnClick is protected; invoking it raises ColumnClick as a real header click
            // would.
            columnClick.Invoke(list, new object[] { new ColumnClickEventArgs(column) });
            return list.Items.Cast<ListViewItem>().Select(item => item.SubItems.Count > column ? item.SubItems[column].Text : "-").ToArray();
        });
        WaitFor(Idle);
        OnUi(() =>
        {
            list.Items.Clear();
            // The LISTENING row has only five cells, so it has no text in column 8.
            foreach (string[] cells in new[] {
                new[] { "b", "-", "ESTABLISHED", "localhost:1", "localhost:2", "9", "0", "9", "9" },
                new[] { "C", "-", "ESTABLISHED", "localhost:3", "localhost:4", "100", "0", "100", "100" },
                new[] { "a", "-", "ESTABLISHED", "localhost:5", "localhost:6", "20", "0", "20", "20" },
                new[] { "d", "-", "LISTENING", "localhost:7", "0:0" } })
            {
                list.Items.Add(new ListViewItem(cells));
            }
            return true;
        });

        // First click ascending: the short row sorts as empty text, and "" comes before "9"; 9, 20
        // and 100 compare as numbers, where text order would give 100, 20, 9. The second click
        // reverses this, and column 0 ignores case, so C falls between b and d.
        Assert.Equal(new[] { "-", "9", "20", "100" }, clickAndRead(8));
        Assert.Equal(new[] { "100", "20", "9", "-" }, clickAndRead(8));
        Assert.Equal(new[] { "a", "b", "C", "d" }, clickAndRead(0));
    }

    [Fact]
    public void HoveringARowWithATooltipShowsIt()
    {
        ListView list = Part<ListView>("lvResult");
        Control shownOn = null;
        // The handler runs on the UI thread, and the test thread polls the captured value.
        Part<ToolTip>("ttIT").Popup += (sender, e) => shownOn = e.AssociatedControl;
        WaitFor(Idle);
        OnUi(() =>
        {
            list.Items.Clear();
            ListViewItem item = list.Items.Add(new ListViewItem(new[] { "p", "-", "ESTABLISHED", "localhost:1", "localhost:2" }));
            item.ToolTipText = "Moderate latency (100-200ms)";
            // A point 5 pixels right of and 2 pixels below the item's corner lies inside its
            // bounds.
            MouseEventArgs hover = new MouseEventArgs(MouseButtons.None, 0, item.Bounds.X + 5, item.Bounds.Y + 2, 0);
            // OnMouseMove is protected, so it is invoked by reflection to simulate the pointer
            // resting on the row.
            return typeof(Control).GetMethod("OnMouseMove", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { hover });
        });
        Assert.Same(list, WaitFor(() => shownOn));
    }

    [Fact]
    public void HostCheckReportsTheRouteOrAsksForAHost()
    {
        TextBox host = Part<TextBox>("txtsvrip");
        try
        {
            OnUi(() => host.Text = "127.0.0.1");
            Click("btnInternet");
            // A host is entered here, so the caption is expected to be "Route check"; an empty
            // host should give "Host check".
            Assert.Equal("Route check", CloseMessageBox());

            OnUi(() => host.Text = "");
            Click("btnInternet");
            Assert.Equal("Host check", CloseMessageBox());
        }
        finally
        {
            OnUi(() => host.Text = "");
        }
    }

    [Fact]
    public void AutoRefreshRefreshesAndTurnsItselfOffWithoutStates()
    {
        CheckBox auto = Part<CheckBox>("chkAuto");
        System.Windows.Forms.Timer timer = Part<System.Windows.Forms.Timer>("tmrRefresh");
        try
        {
            WaitFor(Idle);
            // The timer being enabled and btnClose being disabled are read in the same UI call as
            // the check, so they show that checking the box also starts a refresh at once.
            Assert.True(OnUi(() => { auto.Checked = true; return timer.Enabled && !Part<Button>("btnClose").Enabled; }));
            WaitFor(Idle);
            Assert.False(OnUi(() => { auto.Checked = false; return timer.Enabled; }));

            // Checked while a refresh runs: that refresh finishes and the timer starts.
            Assert.True(OnUi(() => { Part<Button>("btnClose").PerformClick(); auto.Checked = true; return timer.Enabled; }));
            WaitFor(Idle);
            OnUi(() => auto.Checked = false);

            SetStates(false, false);
            // Checking the box with no state selected shows a modal box, so the change is queued
            // rather than invoked.
            form.BeginInvoke((Action)(() => auto.Checked = true));
            Assert.Equal("None selected", CloseMessageBox());
            // The handler that showed the box finishes only after the box has closed.
            WaitFor(() => OnUi(() => !auto.Checked && !timer.Enabled));
        }
        finally
        {
            // Unchecks the box and restores the state filter even when an assertion fails.
            OnUi(() => auto.Checked = false);
            SetStates(true, false);
        }
    }
}
