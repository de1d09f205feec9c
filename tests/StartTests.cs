using System.Linq;
using System.Windows.Forms;
using IEC60870;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartOpensTheMainWindowWithItsMenusAndSevenViews()
    {
        Form1 Main = Ui.Start();
        // Only visible top-level items count, since hidden items can share the menu strip.
        string[] Menus = Main.BRAVIRAMenu_Strip.Items.Cast<ToolStripItem>().Where(i => i.Visible).Select(i => i.Text).ToArray();
        Assert.Contains("File", Menus);
        Assert.Contains("Communication", Menus);
        // Seven views are open as MDI children at start.
        Assert.Equal(7, Main.MdiChildren.Length);
        Assert.Equal(new[] { "Configuration", "IEC", "Controlling Station", "Controlled Station", "Messages", "Events", "Point List" },
                     Main.Views.Select(v => v.Text).ToArray());
        Assert.Equal(OperationalMode_e.Inactive, IEC.OperationalMode);
        // Up to 3 s is allowed, as the clock text is not filled at once.
        Assert.True(Ui.PumpUntil(() => !string.IsNullOrEmpty(Main.TimeOfDayToolStripMenuItem.Text), 3000));
    }

    [Fact]
    public void ViewsUndockAndDockAndShowTheirEditMenu()
    {
        Form1 Main = Ui.Start();
        Main.ControlledStationViewToolStripMenuItem.PerformClick();
        // Pumping lets activation events run before the Edit menus are checked.
        Ui.Pump();
        Assert.True(Main.Controlled.ControlledEditToolStripMenuItem.Visible);
        Assert.False(Main.Controlling.ControllingEditToolStripMenuItem.Visible);

        Main.MessagesStatusLabel.PerformClick();
        Ui.Pump();
        Assert.True(Main.MessagesEditToolStripMenuItem.Visible);
        Assert.False(Main.Controlled.ControlledEditToolStripMenuItem.Visible);

        Main.UndockMessagesToolStripMenuItem.PerformClick();
        Main.UndockEventToolStripMenuItem.PerformClick();
        Ui.Pump();
        Form Window = Main.UndockedWindows[Main.MessagesForm];
        Assert.True(Window.Visible);
        Assert.False(Main.MessagesForm.Visible);
        Assert.Null(Window.MdiParent);
        // Undocking moves the view's body into the separate window. Docking moves it back into the
        // view.
        Assert.Same(Window, Main.ViewBody(Main.MessagesForm).Parent);
        Assert.Equal(2, Main.UndockedWindows.Count);

        Main.DockMessagesToolStripMenuItem.PerformClick();
        Assert.Same(Main.MessagesForm, Main.ViewBody(Main.MessagesForm).Parent);
        Assert.True(Main.MessagesForm.Visible);
        Main.DockAllToolStripMenuItem.PerformClick();
        Ui.Pump();
        Assert.Empty(Main.UndockedWindows);
        Assert.All(Main.Views, v => Assert.True(v.Visible));

        // Closing a view hides it; the Views menu brings it back
        Main.EventForm.Close();
        Ui.Pump();
        Assert.False(Main.EventForm.Visible);
        Main.EventViewToolStripMenuItem.PerformClick();
        Assert.True(Main.EventForm.Visible);
    }

    [Fact]
    public void ControllingStationEditAddAndDelete()
    {
        Form1 Main = Ui.Start();
        DataGridView Grid = Ui.Find<DataGridView>(Main.ControllingForm);
        Ui.AnswerDialogs(DialogResult.OK, Dialog =>
        {
            Dialog.Controls.OfType<ComboBox>().First().SelectedItem = "General Interrogation";
            TextBox[] Boxes = Dialog.Controls.OfType<TextBox>().ToArray();
            Boxes[0].Text = "3";    // First Time
            Boxes[1].Text = "10";   // Repeat Time
            Boxes[2].Text = "7";    // Common Address
        });
        Main.Controlling.ControllingEditToolStripMenuItem.DropDownItems["ControllingAddToolStripMenuItem"].PerformClick();

        Assert.Equal(1, Grid.Rows.Count);
        Assert.Equal("General Interrogation", Grid["Request", 0].Value);
        Assert.Equal("3", Grid["First Time", 0].Value);
        Assert.Equal("10", Grid["Repeat Time", 0].Value);
        Assert.Equal("7", Grid["Common Address", 0].Value);

        // Selecting any cell of the row marks it for Delete. The confirmation dialog is answered
        // OK.
        Grid.Rows[0].Cells[4].Selected = true;
        Ui.AnswerDialogs(DialogResult.OK);
        Main.Controlling.ControllingEditToolStripMenuItem.DropDownItems["ControllingDeleteToolStripMenuItem"].PerformClick();
        Assert.Equal(0, Grid.Rows.Count);
    }

    [Fact]
    public void ControlledStationEditAddAndDelete()
    {
        Form1 Main = Ui.Start();
        DataGridView Grid = Ui.Find<DataGridView>(Main.ControlledForm);
        Ui.AnswerDialogs(DialogResult.OK, Dialog =>
        {
            TextBox[] Boxes = Dialog.Controls.OfType<TextBox>().ToArray();
            Boxes[0].Text = "5";                // Common address
            Boxes[1].Text = "100";              // Single points: first address
            // A count of 3 from address 100 adds one row per point: 100, 101 and 102.
            Boxes[2].Text = "3";                //                count
        });
        Main.Controlled.ControlledEditToolStripMenuItem.DropDownItems[0].PerformClick();

        Assert.Equal(3, Grid.Rows.Count);

        // Only row 1 is selected, so Delete removes exactly one row.
        Grid.ClearSelection();
        Grid.Rows[1].Cells[1].Selected = true;
        Ui.AnswerDialogs(DialogResult.OK);
        Main.Controlled.ControlledEditToolStripMenuItem.DropDownItems[1].PerformClick();
        Assert.Equal(2, Grid.Rows.Count);
    }
}
