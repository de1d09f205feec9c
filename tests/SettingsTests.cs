using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using IEC60870;
using Xunit;

public class SettingsTests : IDisposable
{
    private readonly Form1 Main = Ui.Start();
    // Names of their own, as other runs of these tests may share the folder
    private readonly string FileA = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
    private readonly string FileB = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

    // Every test leaves the settings at their start values for the others
    public void Dispose()
    {
        // The handler for New shows a dialog, so the answer is set up before the click. The same
        // pattern is used for every click below that opens a dialog.
        Main.StopCommunication();
        Ui.AnswerDialogs(DialogResult.OK);
        Main.NewToolStripMenuItem.PerformClick();
        File.Delete(FileA);
        File.Delete(FileB);
    }

    /// <summary>
    /// Depth first, parent before children, so the order of the values is the same on every call.
    /// </summary>
    private static IEnumerable<Control> All(Control Parent)
    {
        foreach (Control c in Parent.Controls)
        {
            yield return c;
            foreach (Control Inner in All(c))
                yield return Inner;
        }
    }

    private List<Control> SettingControls()
    {
        // Read-only text boxes show values and are not settings, so they are left out.
        return All(Main.ViewBody(Main.ConfigForm)).Concat(All(Main.ViewBody(Main.IECForm)))
               .Where(c => c is CheckBox || c is RadioButton || c is ComboBox || (c is TextBox && !((TextBox)c).ReadOnly)).ToList();
    }

    private string[] Values()
    {
        return SettingControls().Select(c => c is CheckBox ? ((CheckBox)c).Checked.ToString() : c is RadioButton ? ((RadioButton)c).Checked.ToString() : c.Text).ToArray();
    }

    private string[] ControlledRows()
    {
        DataGridView Grid = Ui.Find<DataGridView>(Main.ControlledForm);
        // Every cell in row order, so saved and reopened rows can be compared as one array.
        return Grid.Rows.Cast<DataGridViewRow>().SelectMany(r => r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value))).ToArray();
    }

    // Type the name into a file dialog and press its Open or Save button
    private static Action<Form> FileName(string Name)
    {
        return Dialog =>
        {
            // The editable combo box is the dialog's file-name field.
            Dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = Name;
            Dialog.Controls.OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
        };
    }

    // Three single points at common address 5 through the Controlled Edit Add dialog
    private void AddControlledPoints()
    {
        Ui.AnswerDialogs(DialogResult.OK, Dialog =>
        {
            TextBox[] Boxes = Dialog.Controls.OfType<TextBox>().ToArray();
            Boxes[0].Text = "5";
            Boxes[1].Text = "100";
            Boxes[2].Text = "3";
        });
        Main.Controlled.ControlledEditToolStripMenuItem.DropDownItems[0].PerformClick();
    }

    [Fact]
    public void SaveAsNewOpenRestoresEverySettingAndTheControlledRows()
    {
        string[] Start = Values();
        AddControlledPoints();
        string[] Rows = ControlledRows();
        Assert.NotEmpty(Rows);

        // Change every setting, text ones to text the file escapes; of the event boxes only those of the monitor direction stay checked
        foreach (Control c in SettingControls())
        {
            // Event boxes named M_ stay checked, because the open check below expects monitor
            // types selected and commands not.
            if (c is CheckBox && !c.Text.StartsWith("M_"))
                ((CheckBox)c).Checked = !((CheckBox)c).Checked;
            else if (c is ComboBox)
                ((ComboBox)c).SelectedIndex = (((ComboBox)c).SelectedIndex + 1) % ((ComboBox)c).Items.Count;
            else if (c is TextBox)
                c.Text = int.TryParse(c.Text, out int Number) ? (Number + 3).ToString() : "R&D's" + c.Location.Y;
        }
        // A snapshot is taken first, because checking a button unchecks others in its group.
        foreach (RadioButton Button in SettingControls().OfType<RadioButton>().Where(b => !b.Checked).ToList())
            Button.Checked = true;
        string[] Changed = Values();
        Assert.All(Changed.Where((v, i) => v == Start[i]), v => Assert.Equal("True", v));   // only the monitor boxes are as they were

        Ui.AnswerDialogs(DialogResult.OK, FileName(FileA));
        Main.SaveAsConfigToolStripMenuItem.PerformClick();
        // A saved name goes to the top of the remembered list.
        Assert.Equal(Path.GetFullPath(FileA), Main.RememberedNamesToolStripMenuItem[0].Text);

        Ui.AnswerDialogs(DialogResult.OK);
        Main.NewToolStripMenuItem.PerformClick();
        Assert.Equal(Start, Values());
        Assert.Empty(ControlledRows());

        Ui.AnswerDialogs(DialogResult.OK, FileName(FileA));
        Main.OpenConfigToolStripMenuItem.PerformClick();
        Assert.Equal(Changed, Values());
        Assert.Equal(Rows, ControlledRows());
        Assert.Equal(int.Parse(Main.T1TextBox.Text), UserEntries.Baseline_T1);
        Assert.Equal(int.Parse(Main.IPPortTextBox.Text), UserEntries.IPPort);
        Assert.True(UserEntries.IEC60870_5_104);
        Assert.Equal((int)IEC104Message_e.CommonAddressSize, UserEntries.CommonAddressSize);     // 104 keeps its own sizes
        Assert.Equal(Main.CounterModeComboBox.Text, UserEntries.CounterMode.ToString());
        Assert.True(Main.IsEventSelected(ASDUTypes_e.M_SP_NA_1));
        Assert.False(Main.IsEventSelected(ASDUTypes_e.C_SC_NA_1));
    }

    [Fact]
    public void ARememberedNameReopensItsFile()
    {
        Main.T1TextBox.Text = "21";
        Main.SaveConfiguration(FileA);
        Main.T1TextBox.Text = "22";
        Main.SaveConfiguration(FileB);
        // The remembered list holds the newest name first.
        Assert.Equal(Path.GetFullPath(FileB), Main.RememberedNamesToolStripMenuItem[0].Text);
        Assert.Equal(Path.GetFullPath(FileA), Main.RememberedNamesToolStripMenuItem[1].Text);

        // Reopening an older name loads its file and moves the name back to the top.
        Main.RememberedNamesToolStripMenuItem[1].PerformClick();
        Assert.Equal(21, UserEntries.Baseline_T1);
        Assert.Equal(Path.GetFullPath(FileA), Main.RememberedNamesToolStripMenuItem[0].Text);
        Assert.Equal(Path.GetFullPath(FileB), Main.RememberedNamesToolStripMenuItem[1].Text);
    }

    [Fact]
    public void AValueThatDoesNotParseKeepsTheStartValue()
    {
        // "abc" does not parse, Unknown has no setting, and 9 is not a size offered, so those keep
        // their start values. K and ObjectAddressSize are read.
        File.WriteAllText(FileA, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<IEC60870>\n<T1>abc</T1>\n<Unknown>7</Unknown>\n<DataLinkAddressSize>9</DataLinkAddressSize>\n<ObjectAddressSize>3</ObjectAddressSize>\n<K>30</K>\n</IEC60870>\n");
        Main.OpenConfiguration(FileA);
        Assert.Equal((int)IEC104Message_e.DefaultT1, UserEntries.Baseline_T1);
        Assert.Equal(((int)IEC104Message_e.DefaultT1).ToString(), Main.T1TextBox.Text);
        Assert.Equal("1", Main.DataLinkAddressSizeComboBox.Text);
        Assert.Equal(1, UserEntries.DataLinkAddressSize);
        Assert.Equal(30, UserEntries.BaseLine_K);
        Assert.Equal(3, UserEntries.ObjectAddressSize);
    }

    [Fact]
    public void AChangeWhileCommunicationRunsIsRefused()
    {
        AddControlledPoints();
        Main.TCPRadioButton.Checked = true;
        // The TCP controlled station needs points to serve, so they are added first.
        Assert.True(Main.StartControlled());
        string Before = Main.T1TextBox.Text;
        int BeforeValue = UserEntries.Baseline_T1;
        List<string> Titles = Ui.AnswerDialogs(DialogResult.OK);
        Main.T1TextBox.Text = "99";
        // The refusal is the single dialog, and the old text comes back.
        Assert.Single(Titles);
        Assert.Equal(Before, Main.T1TextBox.Text);
        Assert.Equal(BeforeValue, UserEntries.Baseline_T1);
    }

    [Fact]
    public void InstallingAFileThatIsNoLicenseLeavesTheLicenseInvalid()
    {
        File.WriteAllText(FileA, "no licence\n");
        // Cleared first, so equality with the retrieved status shows the install wrote the label.
        Main.LicenseStatusLabel.Text = "";
        Ui.AnswerDialogs(DialogResult.OK, FileName(FileA));
        Main.InstallLicenseButton.PerformClick();

        string Status = "";
        Main.Security.RetrieveLicenseText(ref Status);
        Assert.Equal(Status, Main.LicenseStatusLabel.Text);
        Assert.DoesNotContain("valid until", Status);
        Assert.False(Main.Security.LicenseValid());
    }

    [Fact]
    public void RequestLicenseWritesItsRequestFile()
    {
        // The request file goes to the folder chosen, at first the documents folder
        string Request = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Main.LicenseCodeTextBoxes[4].Text + "-Info.txt");
        string Name = "Tester " + Guid.NewGuid();
        Ui.AnswerDialogs(DialogResult.OK, Dialog =>
        {
            TextBox[] Boxes = Dialog.Controls.OfType<TextBox>().ToArray();
            Boxes[1].Text = Name;
            Boxes[2].Text = "Company";
            Boxes[3].Text = "mail@example.com";
            Boxes[4].Text = "1";
        }, null, null);
        Main.RequestLicenseButton.PerformClick();

        Assert.Contains("<User:" + Name + ">", File.ReadAllText(Request));
        File.Delete(Request);
    }
}
