/*
 * A Windows Forms dialog that lists the rows of the software table in an Access database and lets
 * the user add, edit, copy and remove them. Each change opens its own OLE DB connection, runs
 * parameterized commands, closes the connection and then calls refreshDataset, which reloads the
 * whole table through getData and rebinds the list box. Removal first counts the dependent keys
 * and their link references so the confirmation message can warn about them, then deletes the
 * software row, the links of its keys and the keys themselves. Editing passes the selected sid to
 * EditSoftware and reloads when that dialog closes.
 */
namespace KeyRing
{
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Data.OleDb;
    using System.Drawing;
    using System.Windows.Forms;

    public class ManageSoftware : Form
    {
        private IContainer components;
        /// <summary>
        /// Shared by every query and command on this form; each one opens and closes its own
        /// connection with it.
        /// </summary>
        private string connectionstring;
        private ContextMenuStrip contextMenuStrip1;
        private Button btnAddSoftware;
        private Button btnDone;
        /// <summary>
        /// Replaced by each refresh; its "result" table is the list box's data source.
        /// </summary>
        private DataSet dsSoftware;
        private Label label2;
        private ListBox lbSoftware;
        private ToolStripMenuItem copyToClipboardMenuItem;
        private ToolStripMenuItem editSoftwareToolStripMenuItem;
        private ToolStripMenuItem removeSoftwareToolStripMenuItem;
        private TextBox tbSoftName;
        private Panel panel1;
        private PictureBox pictureBox1;
        private Button btnRemoveSoftware;

        public ManageSoftware()
        {
            this.dsSoftware = new DataSet();
            this.connectionstring = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=LM.mdb";
            this.InitializeComponent();
            // Must follow InitializeComponent, because refreshDataset binds to lbSoftware, which
            // only exists after it.
            this.refreshDataset();
        }

        /// <summary>
        /// Empty text is ignored, but whitespace-only text is still inserted. Nothing here checks
        /// for duplicate names. If the insert throws, the connection is still closed, but the error
        /// propagates and the list is not refreshed.
        /// </summary>
        private void AddSoftware()
        {
            if (this.tbSoftName.Text.Length > 0)
            {
                OleDbConnection oleDbConnection = new OleDbConnection(this.connectionstring);
                oleDbConnection.Open();
                try
                {
                    OleDbCommand oleDbCommand = new OleDbCommand()
                    {
                        CommandText = "INSERT INTO software (sname) VALUES (@SName)"
                    };
                    // OLE DB binds parameters by position, so this single parameter fills the one
                    // placeholder whatever its name.
                    oleDbCommand.Parameters.Add("@SName", OleDbType.VarChar).Value = this.tbSoftName.Text;
                    oleDbCommand.Connection = oleDbConnection;
                    oleDbCommand.ExecuteNonQuery();
                }
                finally
                {
                    oleDbConnection.Close();
                }
                this.tbSoftName.Clear();
                this.refreshDataset();
            }
        }

        private void btnAddSoftware_Click(object sender, EventArgs e)
        {
            this.AddSoftware();
        }

        private void btnRemoveSoftware_Click(object sender, EventArgs e)
        {
            this.CheckRemoveSoftware();
        }

        private void CheckRemoveSoftware()
        {
            // Only checks that the list is not empty; the selected value and index are then read
            // as if an item is selected.
            if (this.lbSoftware.Items.Count > 0)
            {
                int selectedIndex = this.lbSoftware.SelectedIndex;
                // SelectedValue is the sid column because refreshDataset sets ValueMember to
                // "sid".
                string sid = this.lbSoftware.SelectedValue.ToString();
                string name = ((DataRowView)this.lbSoftware.Items[selectedIndex]).Row[this.lbSoftware.DisplayMember].ToString();
                string message = "Are you sure you want to remove \"" + name + "\" ?";
                string keys = this.numKeysToDelete(sid);
                // Counting references is skipped when the key count failed, so a null in either
                // leaves references null.
                string references = (keys == null) ? null : this.numKeyReferences(sid);
                // A count that failed has been reported already; nothing is removed.
                if (references == null)
                {
                    return;
                }
                // For example, 3 keys referenced 5 times adds both warnings; 0 keys adds only the
                // safe-removal sentence.
                int keyCount = Convert.ToInt32(keys);
                int referenceCount = Convert.ToInt32(references);
                if (keyCount > 0)
                {
                    message = message + "\n\nWARNING: This will also remove " + keyCount.ToString() + " key(s)";
                    if (referenceCount > 0)
                    {
                        message = message + "\n\nThese " + keyCount.ToString() + " key(s) are referenced " + referenceCount.ToString() + " time(s)\nWARNING: These References will also be removed";
                    }
                }
                else
                {
                    message = message + "\n\nYou can safely delete this software without impacting the system in any way.";
                }
                if (MessageBox.Show(this, message, "Removal Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                {
                    this.deleteSoftware(sid);
                }
            }
        }

        private void copyToClipboardMenuItem_Click(object sender, EventArgs e)
        {
            // For a bound list, Text is the displayed sname of the selected row.
            Clipboard.SetDataObject(this.lbSoftware.Text);
        }

        /// <summary>
        /// The links delete selects through the keys table, so it must run before the keys delete
        /// or it would match nothing. The software row goes first; the subquery does not read it.
        /// </summary>
        private void deleteSoftware(string sid)
        {
            int id = Convert.ToInt32(sid);
            string cmdText = "DELETE FROM software WHERE sid=?";
            OleDbConnection connection = new OleDbConnection(this.connectionstring);
            connection.Open();
            try
            {
                OleDbCommand command = new OleDbCommand {
                    CommandText = cmdText,
                    Connection = connection
                };
                // Positional binding again: this value fills the single "?".
                command.Parameters.AddWithValue("@sid", id);
                command.ExecuteNonQuery();
                string linksSql = "DELETE FROM links WHERE lkid IN (SELECT kid FROM keys WHERE ksid=?)";
                OleDbCommand command2 = new OleDbCommand {
                    CommandText = linksSql,
                    Connection = connection
                };
                command2.Parameters.AddWithValue("@sid", id);
                command2.ExecuteNonQuery();
                string keysSql = "DELETE FROM keys WHERE ksid=?";
                OleDbCommand command3 = new OleDbCommand {
                    CommandText = keysSql,
                    Connection = connection
                };
                command3.Parameters.AddWithValue("@sid", id);
                command3.ExecuteNonQuery();
            }
            finally
            {
                connection.Close();
            }
            this.refreshDataset();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void editSoftwareToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Rebinding in refreshDataset resets the selection, so the old index is restored; as
            // the list is ordered by sname, it points at the same row only if that row's position
            // did not change.
            int selectedIndex = this.lbSoftware.SelectedIndex;
            EditSoftware software = new EditSoftware(this.lbSoftware.SelectedValue.ToString());
            software.ShowDialog();
            this.refreshDataset();
            this.lbSoftware.SelectedIndex = selectedIndex;
        }

        /// <summary>
        /// Adds one positional "?" parameter per value, in the order given. Any failure is
        /// swallowed after a message box, and the returned DataSet then has no "result" table,
        /// which callers detect as null.
        /// </summary>
        private DataSet getData(string sql, params object[] values)
        {
            OleDbDataAdapter adapter;
            DataSet dataSet = new DataSet();
            try
            {
                adapter = new OleDbDataAdapter(sql, this.connectionstring);
                foreach (object value in values)
                {
                    adapter.SelectCommand.Parameters.AddWithValue("?", value);
                }
                adapter.Fill(dataSet, "result");
            }
            catch
            {
                MessageBox.Show("Error Connecting to database!");
            }
            return dataSet;
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.btnDone = new Button();
            this.tbSoftName = new TextBox();
            this.label2 = new Label();
            this.lbSoftware = new ListBox();
            this.panel1 = new Panel();
            this.pictureBox1 = new PictureBox();
            this.btnAddSoftware = new Button();
            this.btnRemoveSoftware = new Button();
            this.contextMenuStrip1 = new ContextMenuStrip(this.components);
            this.copyToClipboardMenuItem = new ToolStripMenuItem();
            this.editSoftwareToolStripMenuItem = new ToolStripMenuItem();
            this.removeSoftwareToolStripMenuItem = new ToolStripMenuItem();
            this.panel1.SuspendLayout();
            ((ISupportInitialize)this.pictureBox1).BeginInit();
            this.contextMenuStrip1.SuspendLayout();
            base.SuspendLayout();
            this.btnDone.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            this.btnDone.DialogResult = DialogResult.OK;
            this.btnDone.Location = new Point(0xf5, 0x15f);
            this.btnDone.Name = "btnDone";
            this.btnDone.Size = new Size(0x57, 0x19);
            this.btnDone.TabIndex = 0;
            this.btnDone.Text = "Done";
            this.btnDone.UseVisualStyleBackColor = true;
            this.tbSoftName.Location = new Point(0x59, 0x53);
            this.tbSoftName.Name = "tbSoftName";
            this.tbSoftName.Size = new Size(150, 20);
            this.tbSoftName.TabIndex = 2;
            this.tbSoftName.KeyDown += new KeyEventHandler(this.tbSoftName_KeyDown);
            this.label2.AutoSize = true;
            this.label2.Location = new Point(8, 0x56);
            this.label2.Name = "label2";
            this.label2.Size = new Size(0x53, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Software Name:";
            this.label2.TextAlign = ContentAlignment.TopRight;
            this.lbSoftware.Anchor = AnchorStyles.Bottom | AnchorStyles.Right | AnchorStyles.Left | AnchorStyles.Top;
            this.lbSoftware.FormattingEnabled = true;
            this.lbSoftware.Location = new Point(11, 0x77);
            this.lbSoftware.Name = "lbSoftware";
            this.lbSoftware.ScrollAlwaysVisible = true;
            this.lbSoftware.Size = new Size(0x141, 0xe1);
            this.lbSoftware.TabIndex = 5;
            this.lbSoftware.MouseDoubleClick += new MouseEventHandler(this.lbSoftware_MouseDoubleClick);
            this.lbSoftware.MouseUp += new MouseEventHandler(this.lbSoftware_MouseUp);
            this.panel1.BackColor = Color.White;
            this.panel1.BackgroundImage = Properties.Resources.Small_Header_BG;
            this.panel1.Controls.Add(this.pictureBox1);
            this.panel1.Dock = DockStyle.Top;
            this.panel1.Location = new Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(0x157, 0x49);
            this.panel1.TabIndex = 1;
            this.pictureBox1.BackColor = Color.Transparent;
            this.pictureBox1.Image = Properties.Resources.Small_Header_Logo_Software;
            this.pictureBox1.Location = new Point(0, 1);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(320, 0x49);
            this.pictureBox1.TabIndex = 1;
            this.pictureBox1.TabStop = false;
            this.btnAddSoftware.Location = new Point(0xf5, 80);
            this.btnAddSoftware.Name = "btnAddSoftware";
            this.btnAddSoftware.Size = new Size(0x57, 0x19);
            this.btnAddSoftware.TabIndex = 6;
            this.btnAddSoftware.Text = "Add";
            this.btnAddSoftware.UseVisualStyleBackColor = true;
            this.btnAddSoftware.Click += new EventHandler(this.btnAddSoftware_Click);
            this.btnRemoveSoftware.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnRemoveSoftware.Location = new Point(11, 0x15f);
            this.btnRemoveSoftware.Name = "btnRemoveSoftware";
            this.btnRemoveSoftware.Size = new Size(0x7c, 0x19);
            this.btnRemoveSoftware.TabIndex = 7;
            this.btnRemoveSoftware.Text = "Remove Selected";
            this.btnRemoveSoftware.UseVisualStyleBackColor = true;
            this.btnRemoveSoftware.Click += new EventHandler(this.btnRemoveSoftware_Click);
            this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] { this.copyToClipboardMenuItem, this.editSoftwareToolStripMenuItem, this.removeSoftwareToolStripMenuItem });
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new Size(0xac, 0x5c);
            this.copyToClipboardMenuItem.Name = "copyToClipboardMenuItem";
            this.copyToClipboardMenuItem.Size = new Size(0xab, 0x16);
            this.copyToClipboardMenuItem.Text = "Copy to Clipboard";
            this.copyToClipboardMenuItem.Click += new EventHandler(this.copyToClipboardMenuItem_Click);
            this.editSoftwareToolStripMenuItem.Name = "editSoftwareToolStripMenuItem";
            this.editSoftwareToolStripMenuItem.Size = new Size(0xab, 0x16);
            this.editSoftwareToolStripMenuItem.Text = "Edit Software";
            this.editSoftwareToolStripMenuItem.Click += new EventHandler(this.editSoftwareToolStripMenuItem_Click);
            this.removeSoftwareToolStripMenuItem.Name = "removeSoftwareToolStripMenuItem";
            this.removeSoftwareToolStripMenuItem.Size = new Size(0xab, 0x16);
            this.removeSoftwareToolStripMenuItem.Text = "Remove Software";
            this.removeSoftwareToolStripMenuItem.Click += new EventHandler(this.removeSoftwareToolStripMenuItem_Click);
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.WhiteSmoke;
            base.ClientSize = new Size(0x157, 0x184);
            base.Controls.Add(this.tbSoftName);
            base.Controls.Add(this.btnRemoveSoftware);
            base.Controls.Add(this.btnAddSoftware);
            base.Controls.Add(this.lbSoftware);
            base.Controls.Add(this.label2);
            base.Controls.Add(this.panel1);
            base.Controls.Add(this.btnDone);
            base.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            base.MinimumSize = new Size(0x15f, 0x1a2);
            base.Name = "ManageSoftware";
            base.ShowIcon = false;
            base.ShowInTaskbar = false;
            base.SizeGripStyle = SizeGripStyle.Show;
            base.StartPosition = FormStartPosition.CenterParent;
            this.Text = " ";
            this.panel1.ResumeLayout(false);
            ((ISupportInitialize)this.pictureBox1).EndInit();
            this.contextMenuStrip1.ResumeLayout(false);
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        /// <summary>
        /// IndexFromPoint returns -1 when no item is under the pointer; otherwise the first click
        /// has already selected the item, so SelectedValue is that row.
        /// </summary>
        private void lbSoftware_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            int index = this.lbSoftware.IndexFromPoint(e.Location);
            if (index >= 0)
            {
                int selectedIndex = this.lbSoftware.SelectedIndex;
                EditSoftware software = new EditSoftware(this.lbSoftware.SelectedValue.ToString());
                software.ShowDialog();
                this.refreshDataset();
                this.lbSoftware.SelectedIndex = selectedIndex;
            }
        }

        /// <summary>
        /// A right click does not select a ListBox item, so the item under the pointer is selected
        /// first to make the menu actions act on it.
        /// </summary>
        private void lbSoftware_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                int index = this.lbSoftware.IndexFromPoint(e.Location);
                if (index >= 0)
                {
                    this.lbSoftware.SelectedIndex = index;
                    // The menu is attached only while shown, so right-clicking empty space shows
                    // no menu.
                    this.lbSoftware.ContextMenuStrip = this.contextMenuStrip1;
                    this.lbSoftware.ContextMenuStrip.Show(this.lbSoftware, new Point(e.X, e.Y));
                    this.lbSoftware.ContextMenuStrip = null;
                }
            }
        }

        private string numKeyReferences(string sid)
        {
            // Counts link rows whose lkid matches any key belonging to this software; returns null
            // when the query failed.
            DataSet dataSet = this.getData("SELECT COUNT(lkid) FROM links, keys WHERE lkid=kid AND ksid=?", Convert.ToInt32(sid));
            return dataSet.Tables["result"]?.Rows[0].ItemArray[0].ToString();
        }

        private string numKeysToDelete(string sid)
        {
            DataSet dataSet = this.getData("SELECT COUNT(*) FROM keys WHERE ksid=?", Convert.ToInt32(sid));
            // COUNT always returns exactly one row, so Rows[0] is present when the query succeeds;
            // when it fails there is no table and null is returned.
            return dataSet.Tables["result"]?.Rows[0].ItemArray[0].ToString();
        }

        private void refreshDataset()
        {
            this.dsSoftware = this.getData("SELECT * FROM software ORDER BY sname");
            // Display and value members are set before DataSource; if the load failed, DataSource
            // becomes null and the list empties.
            this.lbSoftware.DisplayMember = "sname";
            this.lbSoftware.ValueMember = "sid";
            this.lbSoftware.DataSource = this.dsSoftware.Tables["result"];
        }

        private void removeSoftwareToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.CheckRemoveSoftware();
        }

        private void tbSoftName_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the name box adds the software just as the Add button does.
            if (e.KeyData == Keys.Return)
            {
                this.AddSoftware();
            }
        }
    }
}
