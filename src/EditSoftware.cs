/*
 * Loads the name of the software row whose id it is given into the text box, and on OK writes the
 * box text back to that row with a parameterized UPDATE. Cancel leaves the row alone. Both queries
 * open LM.mdb, resolved against the current directory, and bind the id as an integer.
 */
namespace KeyRing
{
    using System;
    using System.Data;
    using System.Data.OleDb;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Dialog that changes the name of one software title.
    /// </summary>
    public class EditSoftware : Form
    {
        private string connectionstring;
        /// <summary>
        /// Kept as text and converted each time it is bound, so a non-numeric id throws
        /// FormatException in the constructor.
        /// </summary>
        private string sid;
        private Button btnCancel;
        private Button btnOK;
        private Label label1;
        private TextBox tbSoftName;

        public EditSoftware(string sid)
        {
            this.sid = sid;
            this.connectionstring = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=LM.mdb";
            this.InitializeComponent();
            DataSet dataSet = new DataSet();
            OleDbDataAdapter adapter = new OleDbDataAdapter("SELECT sname FROM software WHERE sid=?", this.connectionstring);
            adapter.SelectCommand.Parameters.AddWithValue("?", Convert.ToInt32(sid));
            adapter.Fill(dataSet, "result");
            // The id must name an existing row; with no match, Rows[0] throws before the dialog is
            // shown.
            this.tbSoftName.Text = dataSet.Tables["result"].Rows[0]["sname"].ToString();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // As when adding, an empty box stores nothing.
            if (this.tbSoftName.Text.Length > 0)
            {
                OleDbConnection connection = new OleDbConnection(this.connectionstring);
                // Open sits outside the try, so if it throws there is no connection for the
                // finally to close.
                connection.Open();
                try
                {
                    OleDbCommand command = new OleDbCommand {
                        CommandText = "UPDATE software SET sname=? WHERE sid=?",
                        Connection = connection
                    };
                    // Markers are filled by position, not by name, so the name must be added
                    // before the id.
                    command.Parameters.AddWithValue("@sname", this.tbSoftName.Text);
                    command.Parameters.AddWithValue("@sid", Convert.ToInt32(this.sid));
                    command.ExecuteNonQuery();
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// btnOK carries DialogResult.OK, so the dialog closes as OK after the click handler runs.
        /// That happens even when an empty box stored nothing, and Enter does the same through
        /// AcceptButton.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.tbSoftName = new TextBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            base.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Location = new Point(8, 15);
            this.label1.Name = "label1";
            this.label1.Size = new Size(0x53, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Software Name:";
            this.tbSoftName.Location = new Point(0x59, 12);
            this.tbSoftName.Name = "tbSoftName";
            this.tbSoftName.Size = new Size(0xd0, 20);
            this.tbSoftName.TabIndex = 1;
            this.btnOK.DialogResult = DialogResult.OK;
            this.btnOK.Location = new Point(0x7b, 0x2e);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(0x57, 0x19);
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(0xd2, 0x2e);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(0x57, 0x19);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            base.AcceptButton = this.btnOK;
            base.CancelButton = this.btnCancel;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.WhiteSmoke;
            base.ClientSize = new Size(0x135, 0x53);
            base.Controls.Add(this.label1);
            base.Controls.Add(this.tbSoftName);
            base.Controls.Add(this.btnOK);
            base.Controls.Add(this.btnCancel);
            base.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            base.Name = "EditSoftware";
            base.ShowIcon = false;
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Edit Software";
            base.ResumeLayout(false);
            base.PerformLayout();
        }
    }
}
