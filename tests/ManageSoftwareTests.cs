/*
 * Drives the software-management window through its real controls against a SQLite file, LM.mdb,
 * built in a fresh temporary folder that becomes the current directory for each test. Schema text
 * from LM.sql beside the test assembly is combined with each test's rows. Modal dialogs block the
 * test thread, so WinForms timers poll the open forms and answer them from inside their message
 * loop. Private menu items, handlers and message-box text are reached by reflection. Parallel runs
 * are disabled because every test changes the process-wide current directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using KeyRing;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ManageSoftwareTests : IDisposable
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and database.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "keyring-" + Guid.NewGuid().ToString("N"));
    private ManageSoftware window;
    /// <summary>
    /// Kept so Dispose can stop timers still polling; otherwise one could answer a dialog in a
    /// later test.
    /// </summary>
    private readonly List<Timer> timers = new List<Timer>();

    public ManageSoftwareTests()
    {
        Directory.CreateDirectory(this.folder);
        // The window opens LM.mdb by relative path, so this points it at the test's database.
        Environment.CurrentDirectory = this.folder;
    }

    public void Dispose()
    {
        this.timers.ForEach(timer => timer.Stop());
        this.window?.Dispose();
    }

    private void MakeDatabase(string rows)
    {
        string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LM.sql"));
        this.Query(schema + rows);
    }

    private string Query(string sql)
    {
        // This connection creates the file if it is absent, so the first call here also creates
        // the database.
        using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(this.folder, "LM.mdb")))
        {
            connection.Open();
            // Gives the first column of the first row as text; null or DBNull becomes an empty
            // string.
            return Convert.ToString(new SqliteCommand(sql, connection).ExecuteScalar());
        }
    }

    private void Open()
    {
        this.window = new ManageSoftware();
        // Show is non-modal, so the test thread goes on while the controls are live.
        this.window.Show();
    }

    private T Find<T>(string name) where T : Control
    {
        // Searches nested controls too; a missing name throws IndexOutOfRangeException.
        return (T)this.window.Controls.Find(name, true)[0];
    }

    private void ClickMenu(string item)
    {
        ((ToolStripMenuItem)typeof(ManageSoftware).GetField(item, Private).GetValue(this.window)).PerformClick();
    }

    private string[] Listed()
    {
        ListBox list = this.Find<ListBox>("lbSoftware");
        // GetItemText gives the text the list displays for each item, which the assertions compare
        // against names.
        return list.Items.Cast<object>().Select(list.GetItemText).ToArray();
    }

    // Runs answer on the next modal window of that type, once it is shown.
    private Timer WhenShown(string typeName, Action<Form> answer)
    {
        // Ticks run on the UI thread's message loop, which keeps pumping inside a modal
        // ShowDialog, so the callback can reach a dialog that is blocking the test.
        Timer timer = new Timer { Interval = 50 };
        timer.Tick += (sender, e) =>
        {
            // The Visible check skips forms that exist but are not yet shown. The timer stops at
            // the first match, so each call answers at most one window.
            Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == typeName && f.Visible);
            if (form != null)
            {
                timer.Stop();
                answer(form);
            }
        };
        timer.Start();
        this.timers.Add(timer);
        return timer;
    }

    private void AnswerMessage(DialogResult result, Action<string> seen)
    {
        this.WhenShown("MessageBoxForm", box =>
        {
            seen((string)box.GetType().GetField("msgbox_text", Private).GetValue(box));
            // Setting DialogResult on a modal form closes it and returns that result to the code
            // that showed it.
            box.DialogResult = result;
        });
    }

    [Fact]
    public void ListsTitlesByNameAndDoneClosesTheWindow()
    {
        this.MakeDatabase("INSERT INTO software (sname) VALUES ('Zeta'), ('Alpha'), ('Mid');");
        this.window = new ManageSoftware();
        string[] listed = null;
        this.WhenShown("ManageSoftware", form =>
        {
            listed = this.Listed();
            this.Find<Button>("btnDone").PerformClick();
            // Closes the window by hand if Done did not give OK, so a failure ends in an assertion
            // instead of a hang.
            if (form.DialogResult != DialogResult.OK)
            {
                form.Close();
            }
        });

        Assert.Equal(DialogResult.OK, this.window.ShowDialog());
        // Rows inserted as Zeta, Alpha, Mid come back sorted by name.
        Assert.Equal(new[] { "Alpha", "Mid", "Zeta" }, listed);
    }

    [Fact]
    public void AddStoresTheNameClearsTheBoxAndRefreshes()
    {
        this.MakeDatabase("INSERT INTO software (sname) VALUES ('Zeta');");
        this.Open();
        TextBox box = this.Find<TextBox>("tbSoftName");
        box.Text = "Alpha";

        this.Find<Button>("btnAddSoftware").PerformClick();

        Assert.Equal("Alpha,Zeta", this.Query("SELECT group_concat(sname) FROM (SELECT sname FROM software ORDER BY sname)"));
        Assert.Equal("", box.Text);
        Assert.Equal(new[] { "Alpha", "Zeta" }, this.Listed());
    }

    [Fact]
    public void OnlyAPlainEnterInANonEmptyBoxAdds()
    {
        this.MakeDatabase("");
        this.Open();
        TextBox box = this.Find<TextBox>("tbSoftName");
        // OnKeyDown is protected; invoking it raises KeyDown as real typing would.
        MethodInfo keyDown = typeof(Control).GetMethod("OnKeyDown", Private);

        box.Text = "Shifted";
        keyDown.Invoke(box, new object[] { new KeyEventArgs(Keys.Return | Keys.Shift) });
        box.Text = "";
        keyDown.Invoke(box, new object[] { new KeyEventArgs(Keys.Return) });
        this.Find<Button>("btnAddSoftware").PerformClick();
        box.Text = " ";
        keyDown.Invoke(box, new object[] { new KeyEventArgs(Keys.Return) });

        // Of Shift+Enter, Enter on an empty box, Add on an empty box and Enter on a single space,
        // only the last stores a row. That gives count 1 and the name " ", so whitespace is not
        // treated as empty.
        Assert.Equal("1| ", this.Query("SELECT count(*) || '|' || group_concat(sname) FROM software"));
    }

    [Fact]
    public void EditStoresTheNewNameAndKeepsTheSelectionPosition()
    {
        this.MakeDatabase("INSERT INTO software (sname) VALUES ('Alpha'), ('Beta'), ('Gamma');");
        this.Open();
        ListBox list = this.Find<ListBox>("lbSoftware");
        // Index 1 is Beta, which was inserted second and so has sid 2.
        list.SelectedIndex = 1;
        string shown = null;
        this.WhenShown("EditSoftware", dialog =>
        {
            shown = dialog.Controls["tbSoftName"].Text;
            dialog.Controls["tbSoftName"].Text = "Omega";
            ((Button)dialog.Controls["btnOK"]).PerformClick();
        });

        this.ClickMenu("editSoftwareToolStripMenuItem");

        Assert.Equal("Beta", shown);
        Assert.Equal("Omega", this.Query("SELECT sname FROM software WHERE sid=2"));
        // Omega now sorts last, yet index 1 stays selected, now on Gamma: the position is kept,
        // not the item.
        Assert.Equal(new[] { "Alpha", "Gamma", "Omega" }, this.Listed());
        Assert.Equal(1, list.SelectedIndex);
    }

    [Fact]
    public void CancelAnEmptyNameOrADoubleClickBelowTheListStoresNothing()
    {
        this.MakeDatabase("INSERT INTO software (sname) VALUES ('Alpha');");
        this.Open();
        MethodInfo doubleClick = typeof(Control).GetMethod("OnMouseDoubleClick", Private);
        int answered = 0;
        this.WhenShown("EditSoftware", dialog =>
        {
            answered++;
            dialog.Controls["tbSoftName"].Text = "Changed";
            ((Button)dialog.Controls["btnCancel"]).PerformClick();
        });
        // A point 5 pixels down lies on the first row, so the dialog opens; its Cancel leaves the
        // typed change unsaved.
        doubleClick.Invoke(this.Find<ListBox>("lbSoftware"), new object[] { new MouseEventArgs(MouseButtons.Left, 2, 5, 5, 0) });
        Assert.Equal(1, answered);
        this.WhenShown("EditSoftware", dialog =>
        {
            answered++;
            dialog.Controls["tbSoftName"].Text = "";
            ((Button)dialog.Controls["btnOK"]).PerformClick();
        });
        this.ClickMenu("editSoftwareToolStripMenuItem");
        Assert.Equal(2, answered);
        bool opened = false;
        // Kept so it can be stopped, because no dialog should appear for it to answer.
        Timer watch = this.WhenShown("EditSoftware", dialog =>
        {
            opened = true;
            dialog.Close();
        });

        // At 200 pixels down, below the single row, nothing opens; the handler runs synchronously,
        // so any dialog would have been shown before Invoke returns.
        doubleClick.Invoke(this.Find<ListBox>("lbSoftware"), new object[] { new MouseEventArgs(MouseButtons.Left, 2, 5, 200, 0) });
        watch.Stop();

        Assert.False(opened);
        Assert.Equal("Alpha", this.Query("SELECT group_concat(sname) FROM software"));
    }

    [Fact]
    public void RemoveWarnsOfKeysAndReferencesAndDeletesOnlyOnYes()
    {
        // Alpha has keys 1 and 2, key 1 linked twice; Beta has key 3, linked once; Gamma none.
        this.MakeDatabase("INSERT INTO software (sname) VALUES ('Alpha'), ('Beta'), ('Gamma');"
            + "INSERT INTO keys (ksid) VALUES (1), (1), (2); INSERT INTO links (lkid) VALUES (1), (1), (3);");
        this.Open();
        string message = null;
        AnswerMessage(DialogResult.No, text => message = text);

        this.Find<Button>("btnRemoveSoftware").PerformClick();

        Assert.Contains("remove \"Alpha\"", message);
        Assert.Contains("remove 2 key(s)", message);
        Assert.Contains("referenced 2 time(s)", message);
        // Answering No leaves all three tables with three rows each.
        Assert.Equal("3|3|3", this.Query("SELECT (SELECT count(*) FROM software) || '|' || (SELECT count(*) FROM keys) || '|' || (SELECT count(*) FROM links)"));

        AnswerMessage(DialogResult.Yes, text => message = text);
        this.ClickMenu("removeSoftwareToolStripMenuItem");

        // Yes removes Alpha (sid 1), its keys 1 and 2, and both links to key 1. That leaves sids 2
        // and 3, key 3, and the single link to key 3.
        Assert.Equal("2,3|3|3", this.Query("SELECT (SELECT group_concat(sid) FROM software) || '|' || (SELECT group_concat(kid) FROM keys) || '|' || (SELECT group_concat(lkid) FROM links)"));
        Assert.Equal(new[] { "Beta", "Gamma" }, this.Listed());

        // Index 1 is now Gamma, which has no keys, so the warning says it can be deleted safely.
        this.Find<ListBox>("lbSoftware").SelectedIndex = 1;
        AnswerMessage(DialogResult.No, text => message = text);
        this.Find<Button>("btnRemoveSoftware").PerformClick();

        Assert.Contains("safely delete", message);
    }

    [Fact]
    public void CopyPutsTheSelectedNameOnTheClipboard()
    {
        this.MakeDatabase("INSERT INTO software (sname) VALUES ('Alpha'), ('Beta');");
        this.Open();
        this.Find<ListBox>("lbSoftware").SelectedIndex = 1;

        this.ClickMenu("copyToClipboardMenuItem");

        Assert.Equal("Beta", Clipboard.GetText());
    }

    [Fact]
    public void AMissingDatabaseIsReportedAndLeavesTheListEmpty()
    {
        string message = null;
        // The error box appears while the window opens, so the answer is set up before Open.
        AnswerMessage(DialogResult.OK, text => message = text);

        this.Open();

        Assert.Equal("Error Connecting to database!", message);
        Assert.Empty(this.Listed());
        // The failed open leaves no database file behind.
        Assert.False(File.Exists(Path.Combine(this.folder, "LM.mdb")));
    }
}
