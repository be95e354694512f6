/*
 * A modal dialog that asks which journal subdirectory to use, or all of them. The caller reads the
 * choice through Dir after the dialog closes. Pressing OK is checked in FormClosing, which keeps
 * the dialog open until a named directory exists under "journal" or the all-directories box is
 * ticked.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace MeltaVio
{
	public class JournalDirInput : Form
	{
		public JournalDirInput()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
			// Localized texts replace the placeholder texts set in InitializeComponent, so they
			// must be assigned after it runs.
			this.Text = Localization.Instance.Localize("JournalDirInput.Title");
			DirLabel.Text = Localization.Instance.Localize("JournalDirInput.DirLabel");
			AllDirsCheckBox.Text = Localization.Instance.Localize("JournalDirInput.AllDirs");
			OKButton.Text = Localization.Instance.Localize("Button.OK");
			StornoButton.Text = Localization.Instance.Localize("Button.Storno");
		}
		
		System.ComponentModel.IContainer components;

		FlowLayoutPanel flowLayoutPanel2;
		Button OKButton;
		Button StornoButton;
		Label DirLabel;
		TextBox DirTextBox;
		FlowLayoutPanel InputFlowLayoutPanel;
		CheckBox AllDirsCheckBox;
		
		/// <summary>
		/// Returns the fixed word "all" when the check box is ticked; otherwise it returns whatever
		/// is typed, with no trimming.
		/// </summary>
		public string Dir{
			get
			{
				if (AllDirsCheckBox.Checked) {
					return "all";
				}
				
				return DirTextBox.Text;
			}
		}
		
		void AllDirsCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			DirTextBox.Enabled = !AllDirsCheckBox.Checked;
		}
		
		/// <summary>
		/// Checks input only when closing with OK. Storno carries DialogResult.Cancel and closes
		/// without checks.
		/// </summary>
		void JournalDirInput_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (DialogResult == DialogResult.OK) {
				if (!AllDirsCheckBox.Checked) {
					// The path is relative to the current working directory. For example, typing
					// "2023" requires the directory "journal\2023" to exist there.
					if (String.IsNullOrEmpty(DirTextBox.Text) || !Directory.Exists(Path.Combine("journal", DirTextBox.Text))) {
						MessageBox.Show(Localization.Instance.Localize("JournalDirInput.DirectoryDoesNotExists"));
						
						// Cancelling the close keeps the dialog open so the user can correct the
						// entry.
						e.Cancel = true;
					}
				}
			}
		}

		/// <summary>
		/// Disposes resources used by this form.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
			this.flowLayoutPanel2 = new System.Windows.Forms.FlowLayoutPanel();
			this.OKButton = new System.Windows.Forms.Button();
			this.StornoButton = new System.Windows.Forms.Button();
			this.DirLabel = new System.Windows.Forms.Label();
			this.DirTextBox = new System.Windows.Forms.TextBox();
			this.InputFlowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
			this.AllDirsCheckBox = new System.Windows.Forms.CheckBox();
			this.flowLayoutPanel2.SuspendLayout();
			this.InputFlowLayoutPanel.SuspendLayout();
			this.SuspendLayout();
			//
			// flowLayoutPanel2
			//
			this.flowLayoutPanel2.AutoSize = true;
			this.flowLayoutPanel2.CausesValidation = false;
			this.flowLayoutPanel2.Controls.Add(this.OKButton);
			this.flowLayoutPanel2.Controls.Add(this.StornoButton);
			this.flowLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.flowLayoutPanel2.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
			this.flowLayoutPanel2.Location = new System.Drawing.Point(0, 53);
			this.flowLayoutPanel2.Name = "flowLayoutPanel2";
			this.flowLayoutPanel2.Size = new System.Drawing.Size(185, 29);
			this.flowLayoutPanel2.TabIndex = 1;
			//
			// OKButton
			//
			this.OKButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.OKButton.Location = new System.Drawing.Point(107, 3);
			this.OKButton.Name = "OKButton";
			this.OKButton.Size = new System.Drawing.Size(75, 23);
			this.OKButton.TabIndex = 0;
			this.OKButton.Text = "OK";
			this.OKButton.UseVisualStyleBackColor = true;
			//
			// StornoButton
			//
			this.StornoButton.CausesValidation = false;
			this.StornoButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.StornoButton.Location = new System.Drawing.Point(26, 3);
			this.StornoButton.Name = "StornoButton";
			this.StornoButton.Size = new System.Drawing.Size(75, 23);
			this.StornoButton.TabIndex = 1;
			this.StornoButton.Text = "Storno";
			this.StornoButton.UseVisualStyleBackColor = true;
			//
			// DirLabel
			//
			this.DirLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this.DirLabel.AutoSize = true;
			this.DirLabel.Location = new System.Drawing.Point(3, 6);
			this.DirLabel.Name = "DirLabel";
			this.DirLabel.Size = new System.Drawing.Size(46, 13);
			this.DirLabel.TabIndex = 1;
			this.DirLabel.Text = "DirLabel";
			//
			// DirTextBox
			//
			this.DirTextBox.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this.DirTextBox.Location = new System.Drawing.Point(55, 3);
			this.DirTextBox.Name = "DirTextBox";
			this.DirTextBox.Size = new System.Drawing.Size(125, 20);
			this.DirTextBox.TabIndex = 1;
			//
			// InputFlowLayoutPanel
			//
			this.InputFlowLayoutPanel.AutoSize = true;
			this.InputFlowLayoutPanel.Controls.Add(this.DirLabel);
			this.InputFlowLayoutPanel.Controls.Add(this.DirTextBox);
			this.InputFlowLayoutPanel.Controls.Add(this.AllDirsCheckBox);
			this.InputFlowLayoutPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.InputFlowLayoutPanel.Location = new System.Drawing.Point(0, 0);
			this.InputFlowLayoutPanel.Name = "InputFlowLayoutPanel";
			this.InputFlowLayoutPanel.Size = new System.Drawing.Size(185, 49);
			this.InputFlowLayoutPanel.TabIndex = 3;
			//
			// AllDirsCheckBox
			//
			this.AllDirsCheckBox.AutoSize = true;
			this.AllDirsCheckBox.CausesValidation = false;
			this.AllDirsCheckBox.Location = new System.Drawing.Point(3, 29);
			this.AllDirsCheckBox.Name = "AllDirsCheckBox";
			this.AllDirsCheckBox.Size = new System.Drawing.Size(104, 17);
			this.AllDirsCheckBox.TabIndex = 2;
			this.AllDirsCheckBox.Text = "AllDirsCheckBox";
			this.AllDirsCheckBox.UseVisualStyleBackColor = true;
			this.AllDirsCheckBox.CheckedChanged += new System.EventHandler(this.AllDirsCheckBox_CheckedChanged);
			//
			// JournalDirInput
			//
			this.AcceptButton = this.OKButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.StornoButton;
			this.CausesValidation = false;
			this.ClientSize = new System.Drawing.Size(185, 82);
			this.Controls.Add(this.InputFlowLayoutPanel);
			this.Controls.Add(this.flowLayoutPanel2);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "JournalDirInput";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "JournalDirInput";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.JournalDirInput_FormClosing);
			this.flowLayoutPanel2.ResumeLayout(false);
			this.InputFlowLayoutPanel.ResumeLayout(false);
			this.InputFlowLayoutPanel.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
