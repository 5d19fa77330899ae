/*
 * Lets the user pick a local Windows account and password and make it the identity of the IIS
 * application pool named WinworksAppPool, or set that pool back to ApplicationPoolIdentity. On
 * load, the account combo box is filled from a WMI query. The two buttons build appcmd argument
 * strings and pass them to AssignAppPoolID, which runs appcmd and then stops and starts the pool.
 * QuoteArgument wraps the user-supplied name and password so each stays a single command-line
 * argument. A separate button opens the constructor's test URL in Internet Explorer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Management;
using System.Text;
using System.Windows.Forms;
using System.Resources;
namespace DalroVik
{
	public class UserSelectionForm : Form
	{
		#region Private Data
		/// <summary>
		/// URL given to the constructor; it is read only when the test button opens the browser.
		/// </summary>
		private string _testURL;
		#endregion

		#region CTor
		public UserSelectionForm(string testURL)
		{
		   InitializeComponent();
		   _testURL = testURL;
		}
		#endregion

		#region Events
		private void UserSelectionForm_Load(object sender, EventArgs e)
		{
			List<String> users = new List<string>();		   
		   //Query system for user accounts
		   ObjectQuery query = new SelectQuery("Win32_UserAccount");
		   // The using blocks dispose the searcher and the result collection, and each returned
		   // object is disposed after its Name is read.
		   using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
		   using (ManagementObjectCollection results = searcher.Get())
		   {
			   foreach (ManagementObject queryObj in results)
			   {
				   using (queryObj)
					   users.Add(queryObj["Name"].ToString());
			   }
		   }
		   // cmboUser.Text, read when assigning, can also hold a typed name, since the default
		   // combo box style is editable.
		   cmboUser.DataSource = users;
		}
		private void chkDisplayPassword_CheckedChanged(object sender, EventArgs e)
		{
			txtPassword.UseSystemPasswordChar = !chkDisplayPassword.Checked;
		}
		private void btnAssignId_Click(object sender, EventArgs e)
		{
			// The whole switch, including the name or password, goes inside the quotes, so a space
			// or quote in the value does not split the argument.
			string cmds = "set config /section:applicationPools /[name='WinworksAppPool'].processModel.identityType:SpecificUser " + QuoteArgument("/[name='WinworksAppPool'].processModel.userName:" + cmboUser.Text) + " " + QuoteArgument("/[name='WinworksAppPool'].processModel.password:" + txtPassword.Text);
			AssignAppPoolID(cmds);
		}
		private void btnRestoreDefault_Click(object sender, EventArgs e)
		{
			string cmds = "set config /section:applicationPools /[name='WinworksAppPool'].processModel.identityType:ApplicationPoolIdentity";	  				
			AssignAppPoolID(cmds);
		}
		/// <summary>
		/// Follows the Windows argv rules: backslashes are literal unless a quote follows them. For
		/// example, a\"b becomes "a\\\"b", where the one backslash is doubled and one more escapes
		/// the quote. A trailing C:\dir\ becomes "C:\dir\\", so the closing quote is not escaped.
		/// </summary>
		private static string QuoteArgument(string value)
		{
			if (value == null)
			{
				value = string.Empty;
			}
			StringBuilder quoted = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char ch in value)
			{
				if (ch == '\\')
				{
					backslashes++;
				}
				else if (ch == '"')
				{
					quoted.Append('\\', backslashes * 2 + 1);
					quoted.Append('"');
					backslashes = 0;
				}
				else
				{
					quoted.Append('\\', backslashes);
					quoted.Append(ch);
					backslashes = 0;
				}
			}
			quoted.Append('\\', backslashes * 2);
			quoted.Append('"');
			return quoted.ToString();
		}
		/// <summary>
		/// Inputs are disabled and a wait cursor is shown while the three appcmd calls run in
		/// order. Each call's returned text is shown in a message box before the next call starts.
		/// </summary>
		private void AssignAppPoolID(string arguments)
		{
			Cursor cur = Cursor.Current;
			Cursor.Current = Cursors.WaitCursor;
			cmboUser.Enabled = false;
			btnAssignId.Enabled = false;
			btnTestWeb.Enabled = false;
			btnRestoreDefault.Enabled = false;
			txtPassword.Enabled = false;
			string pathToAppCmd = Environment.ExpandEnvironmentVariables(@"%systemroot%\System32\inetsrv\appcmd.exe");

			MessageBox.Show(ConfigUtilities.RunProc(pathToAppCmd, arguments));
			MessageBox.Show(ConfigUtilities.RunProc(pathToAppCmd, "stop apppool /apppool.name:WinworksAppPool"));
			MessageBox.Show(ConfigUtilities.RunProc(pathToAppCmd, "start apppool /apppool.name:WinworksAppPool"));

			cmboUser.Enabled = true;
			btnAssignId.Enabled = true;
			btnTestWeb.Enabled = true;
			btnRestoreDefault.Enabled = true;
			txtPassword.Enabled = true;
			Cursor.Current = cur;
		}
		private void btnTestWeb_Click(object sender, EventArgs e)
		{
		   // The using block only releases the returned process handle; it does not wait for the
		   // browser.
		   using (System.Diagnostics.Process.Start("iexplore", _testURL)) { }
		}
		#endregion

		#region Dispose
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Designer
		private IContainer components;
		private Button btnAssignId;
		private ComboBox cmboUser;
		private Label lblUser;
		private Label lblPassword;
		private CheckBox chkDisplayPassword;
		private TextBox txtPassword;
		private Button btnRestoreDefault;
		private Button btnTestWeb;

		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(UserSelectionForm));
			this.btnAssignId = new Button();
			this.cmboUser = new ComboBox();
			this.lblUser = new Label();
			this.lblPassword = new Label();
			this.chkDisplayPassword = new CheckBox();
			this.txtPassword = new TextBox();
			this.btnRestoreDefault = new Button();
			this.btnTestWeb = new Button();
			this.SuspendLayout();
			// 
			// btnAssignId
			// 
			this.btnAssignId.Location = new Point(164, 126);
			this.btnAssignId.Name = "btnAssignId";
			this.btnAssignId.Size = new Size(107, 23);
			this.btnAssignId.TabIndex = 0;
			this.btnAssignId.Text = "Set User";
			this.btnAssignId.UseVisualStyleBackColor = true;
			this.btnAssignId.Click += new EventHandler(this.btnAssignId_Click);
			// 
			// cmboUser
			// 
			this.cmboUser.FormattingEnabled = true;
			this.cmboUser.Location = new Point(12, 25);
			this.cmboUser.Name = "cmboUser";
			this.cmboUser.Size = new Size(259, 21);
			this.cmboUser.TabIndex = 1;
			// 
			// lblUser
			// 
			this.lblUser.AutoSize = true;
			this.lblUser.Location = new Point(12, 9);
			this.lblUser.Name = "lblUser";
			this.lblUser.Size = new Size(32, 13);
			this.lblUser.TabIndex = 2;
			this.lblUser.Text = "User:";
			// 
			// lblPassword
			// 
			this.lblPassword.AutoSize = true;
			this.lblPassword.Location = new Point(13, 66);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Size = new Size(56, 13);
			this.lblPassword.TabIndex = 3;
			this.lblPassword.Text = "Password:";
			// 
			// chkDisplayPassword
			// 
			this.chkDisplayPassword.AutoSize = true;
			this.chkDisplayPassword.Location = new Point(16, 126);
			this.chkDisplayPassword.Name = "chkDisplayPassword";
			this.chkDisplayPassword.Size = new Size(109, 17);
			this.chkDisplayPassword.TabIndex = 4;
			this.chkDisplayPassword.Text = "Display Password";
			this.chkDisplayPassword.UseVisualStyleBackColor = true;
			this.chkDisplayPassword.CheckedChanged += new EventHandler(this.chkDisplayPassword_CheckedChanged);
			// 
			// txtPassword
			// 
			this.txtPassword.Location = new Point(16, 82);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.Size = new Size(255, 20);
			this.txtPassword.TabIndex = 5;
			this.txtPassword.UseSystemPasswordChar = true;
			// 
			// btnRestoreDefault
			// 
			this.btnRestoreDefault.Location = new Point(164, 188);
			this.btnRestoreDefault.Name = "btnRestoreDefault";
			this.btnRestoreDefault.Size = new Size(107, 23);
			this.btnRestoreDefault.TabIndex = 6;
			this.btnRestoreDefault.Text = "Restore Default";
			this.btnRestoreDefault.UseVisualStyleBackColor = true;
			this.btnRestoreDefault.Click += new EventHandler(this.btnRestoreDefault_Click);
			// 
			// btnTestWeb
			// 
			this.btnTestWeb.Location = new Point(16, 165);
			this.btnTestWeb.Name = "btnTestWeb";
			this.btnTestWeb.Size = new Size(102, 46);
			this.btnTestWeb.TabIndex = 7;
			this.btnTestWeb.Text = "Test Web Server Connection";
			this.btnTestWeb.UseVisualStyleBackColor = true;
			this.btnTestWeb.Click += new EventHandler(this.btnTestWeb_Click);
			// 
			// UserSelectionForm
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(284, 223);
			this.Controls.Add(this.btnTestWeb);
			this.Controls.Add(this.btnRestoreDefault);
			this.Controls.Add(this.txtPassword);
			this.Controls.Add(this.chkDisplayPassword);
			this.Controls.Add(this.lblPassword);
			this.Controls.Add(this.lblUser);
			this.Controls.Add(this.cmboUser);
			this.Controls.Add(this.btnAssignId);
			this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
			this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
			this.Name = "UserSelectionForm";
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Set App Pool Identity";
			this.Load += new EventHandler(this.UserSelectionForm_Load);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

	}
}
