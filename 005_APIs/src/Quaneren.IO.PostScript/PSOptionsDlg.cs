/*
 * Windows Forms dialog for PostScript import settings: checkboxes for clip, stroked, filled and
 * all paths, plus a device resolution typed as text. Every edit to the text box is reparsed into
 * _dpi, and the text turns red when parsing fails. OK won't close the dialog while the text is
 * red. Callers read the choices through the public properties once the dialog closes.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSOptionsDlg.
    /// </summary>
    public class PSOptionsDlg : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.CheckBox checkBox2;
        private System.Windows.Forms.CheckBox checkBox3;
        private System.Windows.Forms.CheckBox checkBox4;
        private System.Windows.Forms.Label lblVersion;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Sound types for the user32 MessageBeep import; this class passes only Default.
        /// </summary>
        public enum MessageBeepType
        {
            Default = -1,
            Ok = 0x00000000,
            Error = 0x00000010,
            Question = 0x00000020,
            Warning = 0x00000030,
            Information = 0x00000040,
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool MessageBeep(MessageBeepType type);

        /// <summary>
        /// -1 marks the resolution as unset until PSOptionsDlg_Load or a DeviceResolution
        /// assignment replaces it, so reading DeviceResolution before either returns -1.
        /// </summary>
        double _dpi = -1;
        public PSOptionsDlg()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            System.Reflection.Assembly ass = System.Reflection.Assembly.GetExecutingAssembly();

            if (ass != null)
            {
                // An assembly full name has the form "Name, Version=..., Culture=...,
                // PublicKeyToken=...", so the trimmed items[1] is the "Version=..." text.
                string[] items = ass.FullName.Split(',');
                
                if (items.Length > 1)
                {
                    lblVersion.Text = items[1].Trim();
                }
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

		#region component stuff

		/// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.label2 = new System.Windows.Forms.Label();
            this.checkBox2 = new System.Windows.Forms.CheckBox();
            this.checkBox3 = new System.Windows.Forms.CheckBox();
            this.checkBox4 = new System.Windows.Forms.CheckBox();
            this.lblVersion = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnOK.Location = new System.Drawing.Point(224, 8);
            this.btnOK.Name = "btnOK";
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "&OK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnCancel.Location = new System.Drawing.Point(224, 40);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "&Cancel";
            // 
            // checkBox1
            // 
            this.checkBox1.Checked = true;
            this.checkBox1.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBox1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.checkBox1.Location = new System.Drawing.Point(16, 8);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(176, 16);
            this.checkBox1.TabIndex = 1;
            this.checkBox1.Text = "Include Clip Paths";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(16, 112);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(128, 20);
            this.label1.TabIndex = 3;
            this.label1.Text = "Import Resolution (DPI):";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.toolTip1.SetToolTip(this.label1, "Resolution of the device presented to the PostScript File.  This value will not a" +
        "ffect the scaling of the image, but instead is used by the PostScript program w" +
        "hen rendering the output.");
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(152, 112);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(40, 20);
            this.textBox1.TabIndex = 2;
            this.textBox1.Text = "1000";
            this.textBox1.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.textBox1.TextChanged += new System.EventHandler(this.textBox1_TextChanged);
            // 
            // label2
            // 
            this.label2.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.label2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.label2.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.label2.Location = new System.Drawing.Point(0, 158);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(312, 16);
            this.label2.TabIndex = 5;
            this.label2.Text = "PostScript is a trademark of Adobe Systems Incorporated.";
            // 
            // checkBox2
            // 
            this.checkBox2.Checked = true;
            this.checkBox2.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBox2.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.checkBox2.Location = new System.Drawing.Point(16, 32);
            this.checkBox2.Name = "checkBox2";
            this.checkBox2.Size = new System.Drawing.Size(176, 16);
            this.checkBox2.TabIndex = 6;
            this.checkBox2.Text = "Include Stroked Paths";
            // 
            // checkBox3
            // 
            this.checkBox3.Checked = true;
            this.checkBox3.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBox3.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.checkBox3.Location = new System.Drawing.Point(16, 56);
            this.checkBox3.Name = "checkBox3";
            this.checkBox3.Size = new System.Drawing.Size(176, 16);
            this.checkBox3.TabIndex = 7;
            this.checkBox3.Text = "Include Filled Paths";
            // 
            // checkBox4
            // 
            this.checkBox4.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.checkBox4.Location = new System.Drawing.Point(16, 80);
            this.checkBox4.Name = "checkBox4";
            this.checkBox4.Size = new System.Drawing.Size(176, 16);
            this.checkBox4.TabIndex = 8;
            this.checkBox4.Text = "Include All Paths";
            this.checkBox4.CheckedChanged += new System.EventHandler(this.checkBox4_CheckedChanged);
            // 
            // lblVersion
            // 
            this.lblVersion.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblVersion.Location = new System.Drawing.Point(0, 142);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(312, 16);
            this.lblVersion.TabIndex = 9;
            this.lblVersion.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // PSOptionsDlg
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(312, 174);
            this.ControlBox = false;
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.checkBox4);
            this.Controls.Add(this.checkBox3);
            this.Controls.Add(this.checkBox2);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.checkBox1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PSOptionsDlg";
            this.Text = "PostScript Converter";
            this.Load += new System.EventHandler(this.PSOptionsDlg_Load);
            this.ResumeLayout(false);

        }

		#endregion

		private void PSOptionsDlg_Load(object sender, System.EventArgs e)
		{
			// The designer's "1000" text doesn't set _dpi, because TextChanged is hooked up only
			// after Text is assigned. This step therefore supplies the default, unless a caller
			// set DeviceResolution before showing the dialog.
			if (_dpi < 0)
			{
				DeviceResolution = 1000;
			}
		}

        private void textBox1_TextChanged(object sender, System.EventArgs e)
        {
            try
            {
                // Each edit reparses the whole text. On FormatException, _dpi keeps its last good
                // value and the red text serves as the invalid flag that btnOK_Click checks; an
                // empty box counts as invalid.
                _dpi = Double.Parse(textBox1.Text);
                textBox1.ForeColor = Color.Black;
            }
            catch (FormatException)
            {
                textBox1.ForeColor = Color.Red;
            }
        }

        /// <summary>
        /// While true, checkBox4_CheckedChanged disables the three specific path checkboxes.
        /// </summary>
        public bool IncludeAllPaths
        {
            get
            {
                return checkBox4.Checked;
            }
            set
            {
                checkBox4.Checked = value;
            }
        }
        public bool IncludeClipPaths
        {
            get
            {
                return checkBox1.Checked;
            }
            set
            {
                checkBox1.Checked = value;
            }
        }

        public bool IncludeStroke
        {
            get
            {
                return checkBox2.Checked;
            }
            set
            {
                checkBox2.Checked = value;
            }
        }

        public bool IncludeFill
        {
            get
            {
                return checkBox3.Checked;
            }
            set
            {
                checkBox3.Checked = value;
            }
        }

        private void btnOK_Click(object sender, System.EventArgs e)
        {
            // An unparsable resolution keeps the dialog open, beeps, and returns focus to the box
            // with its text selected for retyping.
            if (textBox1.ForeColor == Color.Red)
            {
                MessageBeep(MessageBeepType.Default);
                textBox1.SelectAll();
                textBox1.Focus();
                return;
            }

            DialogResult = DialogResult.OK;
            this.Close();
        }

        public double DeviceResolution
        {
            get
            {
                return _dpi;
            }
            set
            {
                // Writing textBox1.Text fires textBox1_TextChanged, which parses the formatted
                // value back into _dpi. The inequality check skips that round trip when the value
                // hasn't changed.
                if (_dpi != value)
                {
                    _dpi = value;
                    textBox1.Text = _dpi.ToString();
                }
            }
        }

        private void checkBox4_CheckedChanged(object sender, System.EventArgs e)
        {
            // Include All Paths supersedes the individual choices, so their boxes are greyed out
            // while it is checked, and their Checked values stay as they were.
            if (checkBox4.Checked)
            {
                checkBox1.Enabled = false;
                checkBox2.Enabled = false;
                checkBox3.Enabled = false;
            }
            else
            {
                checkBox1.Enabled = true;
                checkBox2.Enabled = true;
                checkBox3.Enabled = true;
            }
        }
    }
}
