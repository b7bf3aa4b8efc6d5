/*
 * A Windows Forms dialog for editing settings: a start location or remembering the last one, two
 * animation toggles, an autocontrast tolerance, the view area width and height, and drawing
 * filenames as bitmaps. InitializeComponent builds the controls, places them with QvgaLayout and
 * wires up the button and checkbox handlers. The owning MainForm must be handed in through Caller
 * before OK is pressed, because OK passes the whole form to its SaveSettings and then closes.
 * Cancel and Reset never reach the caller.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace FocusPockus
{
	internal class SettingsForm : System.Windows.Forms.Form
	{
	    /// <summary>
	    /// The controls that hold values are public so that code given this form, such as
	    /// MainForm's SaveSettings, can read or preset them; labels and buttons stay private.
	    /// </summary>
	    public System.Windows.Forms.CheckBox cboxRememberLastLoc;
		private System.Windows.Forms.Label label1;
		public System.Windows.Forms.TextBox tboxStartLoc;
		private System.Windows.Forms.Label label2;
		public System.Windows.Forms.CheckBox cboxLoadAnim;
	    public System.Windows.Forms.CheckBox cboxDemosaicAnim;
	    public System.Windows.Forms.DomainUpDown updnAutoconTolerance;
		private System.Windows.Forms.Button btnReset;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Label label3;
		public System.Windows.Forms.NumericUpDown updnViewWidth;
		private System.Windows.Forms.Label label4;
		public System.Windows.Forms.NumericUpDown updnViewHeight;
		public System.Windows.Forms.CheckBox cboxNamesAsBmp;
		protected MainForm caller;
		/// <summary>
		/// Write-only. The owner must set it before the user can press OK, since btnOK_Click
		/// dereferences caller with no null check.
		/// </summary>
		internal MainForm Caller { set { caller = value; } }
		private System.Windows.Forms.Label label5;
		
		/// <summary>
		/// Disposes components only on explicit disposal, not from a finalizer. The child controls
		/// are disposed by the base Form through its Controls collection.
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
		
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

    	internal SettingsForm()
		{
			InitializeComponent();
		}
		
	    /// <summary>
	    /// Restores defaults. tboxStartLoc is disabled directly because, if the box is already
	    /// checked, setting Checked to true raises no CheckStateChanged and the handler would not
	    /// run. Index 999 selects 0.1 in the tolerance list: index k holds 100 − 0.1·k, so 999
	    /// gives 0.1 and 1000 gives 0.0. cboxNamesAsBmp and the start-location text are left as
	    /// they are.
	    /// </summary>
	    private void btnReset_Click(object sender, System.EventArgs e)
	    {
	        cboxRememberLastLoc.Checked = true;
	            tboxStartLoc.Enabled = false;
	        cboxLoadAnim.Checked = true;
	        cboxDemosaicAnim.Checked = true;
	        updnAutoconTolerance.SelectedIndex = 999; // 0.1%
	        updnViewWidth.Value = 180;
	        updnViewHeight.Value = 180;
	    }
	
	    /// <summary>
	    /// Hands this form to caller.SaveSettings before Close, so the control values are read
	    /// while the form is still open.
	    /// </summary>
	    private void btnOK_Click(object sender, System.EventArgs e)
	    {
	        caller.SaveSettings(this);
	        this.Close();
	    }
	
	    /// <summary>
	    /// btnCancel also carries DialogResult Cancel, which ends a modal ShowDialog by itself;
	    /// Close also covers a form shown modelessly.
	    /// </summary>
	    private void btnCancel_Click(object sender, System.EventArgs e)
	    {
	        this.Close();
	    }
	
	    /// <summary>
	    /// The start-location text is editable only while the last location is not remembered.
	    /// </summary>
	    private void cboxRememberLastLoc_CheckStateChanged(object sender, System.EventArgs e)
	    {
	        tboxStartLoc.Enabled = (!cboxRememberLastLoc.Checked);
	    }
	
		/// <summary>
		/// Creates the controls, then calls QvgaLayout for positions and sizes before setting any
		/// other properties, all inside SuspendLayout/ResumeLayout and the numeric controls'
		/// BeginInit/EndInit. The tolerance list steps a decimal down from 100.0 by 0.1, which
		/// stays exact and yields 1001 items ending at 0.0. The later ClientSize of 230 by 283
		/// replaces the 240 by 283 set in QvgaLayout. View width allows 5–2000 and height 5–1500,
		/// both starting at 180.
		/// </summary>
		private void InitializeComponent()
		{
		    this.cboxRememberLastLoc = new System.Windows.Forms.CheckBox();
			this.label1 = new System.Windows.Forms.Label();
			this.tboxStartLoc = new System.Windows.Forms.TextBox();
			this.cboxLoadAnim = new System.Windows.Forms.CheckBox();
			this.cboxDemosaicAnim = new System.Windows.Forms.CheckBox();
			this.label2 = new System.Windows.Forms.Label();
			this.btnReset = new System.Windows.Forms.Button();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.updnAutoconTolerance = new System.Windows.Forms.DomainUpDown();
			this.updnViewWidth = new System.Windows.Forms.NumericUpDown();
			this.updnViewHeight = new System.Windows.Forms.NumericUpDown();
			this.cboxNamesAsBmp = new System.Windows.Forms.CheckBox();
			((System.ComponentModel.ISupportInitialize) (this.updnViewWidth)).BeginInit();
			((System.ComponentModel.ISupportInitialize) (this.updnViewHeight)).BeginInit();
			SuspendLayout();
			QvgaLayout();
			// 
			// cboxRememberLastLoc
			// 
			this.cboxRememberLastLoc.Name = "cboxRememberLastLoc";
			this.cboxRememberLastLoc.TabIndex = 0;
			this.cboxRememberLastLoc.Text = "Remember last location";
			this.cboxRememberLastLoc.CheckStateChanged += new System.EventHandler(this.cboxRememberLastLoc_CheckStateChanged);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Name = "label1";
			this.label1.TabStop = false;
			this.label1.Text = "Specify";
			// 
			// tboxStartLoc
			// 
			this.tboxStartLoc.Name = "tboxStartLoc";
			this.tboxStartLoc.TabIndex = 1;
			// 
			// cboxLoadAnim
			// 
			this.cboxLoadAnim.Name = "cboxLoadAnim";
			this.cboxLoadAnim.TabIndex = 2;
			this.cboxLoadAnim.Text = "Raw loading animation";
			// 
			// cboxDemosaicAnim
			// 
			this.cboxDemosaicAnim.Name = "cboxDemosaicAnim";
			this.cboxDemosaicAnim.TabIndex = 3;
			this.cboxDemosaicAnim.Text = "Demosaic animation";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Name = "label2";
			this.label2.TabStop = false;
			this.label2.Text = "Autocontrast tolerance, %";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Name = "label3";
			this.label3.TabStop = false;
			this.label3.Text = "View area";
			// 
			// updnViewWidth
			// 
			this.updnViewWidth.Minimum = new decimal(new int[] {5, 0, 0, 0});
			this.updnViewWidth.Maximum = new decimal(new int[] {2000, 0, 0, 0});
			this.updnViewWidth.Name = "updnViewWidth";
			this.updnViewWidth.TabIndex = 5;
			this.updnViewWidth.Value = new decimal(new int[] {180, 0, 0, 0});
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Name = "label4";
			this.label4.TabStop = false;
			this.label4.Text = "x";
			// 
			// updnViewHeight
			// 
			this.updnViewHeight.Minimum = new decimal(new int[] {5, 0, 0, 0});
			this.updnViewHeight.Maximum = new decimal(new int[] {1500, 0, 0, 0});
			this.updnViewHeight.Name = "updnViewHeight";
			this.updnViewHeight.TabIndex = 6;
			this.updnViewHeight.Value = new decimal(new int[] {180, 0, 0, 0});
			// 
			// updnAutoconTolerance
			// 
			this.updnAutoconTolerance.ReadOnly = true;
			this.updnAutoconTolerance.Name = "updnAutoconTolerance";
			this.updnAutoconTolerance.TabIndex = 4;
			this.updnAutoconTolerance.Text = "0.1";
			for (decimal i = 100.0M; i >= 0.0M; i = i - 0.1M)
			{
				this.updnAutoconTolerance.Items.Add(i.ToString());
			}
			this.updnAutoconTolerance.SelectedIndex = 999; // 0.1%
			// 
			// cboxNamesAsBmp
			// 
			this.cboxNamesAsBmp.Name = "cboxNamesAsBmp";
			this.cboxNamesAsBmp.TabIndex = 7;
			this.cboxNamesAsBmp.Text = "Draw filenames as bitmaps";
			// 
			// btnReset
			// 
			this.btnReset.Name = "btnReset";
			this.btnReset.TabIndex = 8;
			this.btnReset.Text = "Reset";
			this.btnReset.Click += new System.EventHandler(this.btnReset_Click);
			// 
			// btnOK
			// 
			this.btnOK.Name = "btnOK";
			this.btnOK.TabIndex = 9;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.TabIndex = 10;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Name = "label5";
			this.label5.TabStop = false;
			this.label5.Text = "(c) 2008 Example Author, author@example.com";
			// 
			// SettingsForm
			// 
			ClientSize = new System.Drawing.Size(230, 283);
			Controls.Add(this.label5);
			Controls.Add(this.cboxNamesAsBmp);
			Controls.Add(this.updnAutoconTolerance);
			Controls.Add(this.updnViewHeight);
			Controls.Add(this.label4);
			Controls.Add(this.updnViewWidth);
			Controls.Add(this.label3);
			Controls.Add(this.btnCancel);
			Controls.Add(this.btnOK);
			Controls.Add(this.btnReset);
			Controls.Add(this.label2);
			Controls.Add(this.cboxDemosaicAnim);
			Controls.Add(this.cboxLoadAnim);
			Controls.Add(this.tboxStartLoc);
			Controls.Add(this.label1);
			Controls.Add(this.cboxRememberLastLoc);
			this.Text = "SettingsForm";
			Name = "SettingsForm";
			((System.ComponentModel.ISupportInitialize) (this.updnViewWidth)).EndInit();
			((System.ComponentModel.ISupportInitialize) (this.updnViewHeight)).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}
		
		/// <summary>
		/// Sets absolute positions and sizes for a 240-pixel-wide client area, with rows from top
		/// to bottom: location options, animation checkboxes, tolerance, view area, filename
		/// option, buttons and the bottom label.
		/// </summary>
		private void QvgaLayout()
		{
			cboxRememberLastLoc.Location = new System.Drawing.Point(12, 12);
			cboxRememberLastLoc.Size = new System.Drawing.Size(146, 17);
			label1.Location = new System.Drawing.Point(12, 37);
			label1.Size = new System.Drawing.Size(64, 14);
			tboxStartLoc.Location = new System.Drawing.Point(56, 35);
			tboxStartLoc.Size = new System.Drawing.Size(171, 20);
			cboxLoadAnim.Location = new System.Drawing.Point(12, 68);
			cboxLoadAnim.Size = new System.Drawing.Size(140, 17);
			cboxDemosaicAnim.Location = new System.Drawing.Point(12, 91);
			cboxDemosaicAnim.Size = new System.Drawing.Size(130, 17);
			label2.Location = new System.Drawing.Point(12, 127);
			label2.Size = new System.Drawing.Size(150, 14);
			label3.Location = new System.Drawing.Point(12, 161);
			label3.Size = new System.Drawing.Size(70, 14);
			updnViewWidth.Location = new System.Drawing.Point(83, 158);
			updnViewWidth.Size = new System.Drawing.Size(64, 20);
			label4.Location = new System.Drawing.Point(152, 161);
			label4.Size = new System.Drawing.Size(12, 14);
			updnViewHeight.Location = new System.Drawing.Point(164, 158);
			updnViewHeight.Size = new System.Drawing.Size(64, 20);
			updnAutoconTolerance.Location = new System.Drawing.Point(164, 124);
			updnAutoconTolerance.Size = new System.Drawing.Size(62, 20);
			cboxNamesAsBmp.Location = new System.Drawing.Point(12, 192);
			cboxNamesAsBmp.Size = new System.Drawing.Size(198, 17);
			btnReset.Location = new System.Drawing.Point(12, 226);
			btnReset.Size = new System.Drawing.Size(53, 23);
			btnOK.Location = new System.Drawing.Point(103, 226);
			btnOK.Size = new System.Drawing.Size(60, 23);
			btnCancel.Location = new System.Drawing.Point(169, 226);
			btnCancel.Size = new System.Drawing.Size(58, 23);
			label5.Location = new System.Drawing.Point(2, 260);
			label5.Size = new System.Drawing.Size(240, 16);
			ClientSize = new System.Drawing.Size(240, 283);
		}
		
		/// <summary>
		/// Uses the same arrangement as QvgaLayout with every coordinate and size doubled, giving a
		/// 480 by 566 client area. For example, cboxRememberLastLoc moves from (12, 12) to (24, 24)
		/// and grows from 146 by 17 to 292 by 34.
		/// </summary>
		private void VgaLayout()
		{
			cboxRememberLastLoc.Location = new System.Drawing.Point(24, 24);
			cboxRememberLastLoc.Size = new System.Drawing.Size(292, 34);
			label1.Location = new System.Drawing.Point(24, 74);
			label1.Size = new System.Drawing.Size(128, 28);
			tboxStartLoc.Location = new System.Drawing.Point(112, 70);
			tboxStartLoc.Size = new System.Drawing.Size(342, 40);
			cboxLoadAnim.Location = new System.Drawing.Point(24, 136);
			cboxLoadAnim.Size = new System.Drawing.Size(280, 34);
			cboxDemosaicAnim.Location = new System.Drawing.Point(24, 182);
			cboxDemosaicAnim.Size = new System.Drawing.Size(260, 34);
			label2.Location = new System.Drawing.Point(24, 254);
			label2.Size = new System.Drawing.Size(300, 28);
			label3.Location = new System.Drawing.Point(24, 322);
			label3.Size = new System.Drawing.Size(140, 28);
			updnViewWidth.Location = new System.Drawing.Point(166, 316);
			updnViewWidth.Size = new System.Drawing.Size(128, 40);
			label4.Location = new System.Drawing.Point(304, 322);
			label4.Size = new System.Drawing.Size(24, 28);
			updnViewHeight.Location = new System.Drawing.Point(328, 316);
			updnViewHeight.Size = new System.Drawing.Size(128, 40);
			updnAutoconTolerance.Location = new System.Drawing.Point(328, 248);
			updnAutoconTolerance.Size = new System.Drawing.Size(124, 40);
			cboxNamesAsBmp.Location = new System.Drawing.Point(24, 384);
			cboxNamesAsBmp.Size = new System.Drawing.Size(396, 34);
			btnReset.Location = new System.Drawing.Point(24, 452);
			btnReset.Size = new System.Drawing.Size(106, 46);
			btnOK.Location = new System.Drawing.Point(206, 452);
			btnOK.Size = new System.Drawing.Size(120, 46);
			btnCancel.Location = new System.Drawing.Point(338, 452);
			btnCancel.Size = new System.Drawing.Size(116, 46);
			label5.Location = new System.Drawing.Point(4, 520);
			label5.Size = new System.Drawing.Size(480, 32);
			ClientSize = new System.Drawing.Size(480, 566);
		}
	}
}
