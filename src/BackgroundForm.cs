/*
 * Covers the screen with a borderless, maximized window that shows the current user's desktop
 * wallpaper, stretched, if that file exists. A small X label in the bottom-right corner asks for
 * confirmation and then ends the whole process after calling NativeTools.TrayShow. When Windows
 * creates the window, its handle is stored in Program.bhandle.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace Zenvatra
{
    public sealed class BackgroundForm : Form
    {
        private Image Backimage;
        private System.ComponentModel.IContainer components;
        private Label CloseLB;
        
        public BackgroundForm()
        {
            // Subscribed before InitializeComponent so Program.bhandle is filled the moment any
            // code first forces the handle to exist.
            HandleCreated += BackgroundForm_HandleCreated;
			InitializeComponent();
			FormBorderStyle = FormBorderStyle.None;
			WindowState = FormWindowState.Maximized;
			MinimizeBox = MaximizeBox = false;
			string imgPath = RegUtil.GetUserStringValue(@"Control Panel\Desktop" , "Wallpaper");
			if (File.Exists(imgPath))
			{
				Backimage = Bitmap.FromFile(imgPath,true);
				BackgroundImage = Backimage;
				BackgroundImageLayout = ImageLayout.Stretch;
				DoubleBuffered = true;
			}
			else
			{
				// With no wallpaper file, the plain button-face colour shows and ResizeRedraw
				// repaints the whole form on every resize.
				SetStyle(ControlStyles.ResizeRedraw,true);
			}
			CloseLB.BackColor = Color.Transparent;
        }

        void BackgroundForm_HandleCreated(object sender, EventArgs e)
        {
            Program.bhandle = this.Handle;
        }
        
        void CloseLBClick(object sender, EventArgs e)
        {
            DialogResult buttonclicked = xDialog.MsgBox.Show("Stopping the migration before it is able to complete may cause data loss.\r\nARE YOU SURE? (click 'OK' to stop the process)" , "WARNING" , xDialog.MsgBox.Buttons.OKCancel,xDialog.MsgBox.BoxIcon.Info , xDialog.MsgBox.AnimateStyle.FadeIn);
			// Only OK falls through to the exit below; Cancel and any other result, such as
			// dismissing the box, return and leave the form open.
			switch (buttonclicked) {
				case DialogResult.OK:
					break;
				case DialogResult.Cancel:
					return;
				default:
					return;
			}
			NativeTools.TrayShow();
            Environment.Exit(0);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            CloseLB = new Label();
            SuspendLayout();
            // 
            // CloseLB
            // 
            CloseLB.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            CloseLB.AutoSize = true;
            CloseLB.FlatStyle = FlatStyle.Flat;
            CloseLB.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            CloseLB.Location = new Point(355, 217);
            CloseLB.Name = "CloseLB";
            CloseLB.Size = new Size(15, 13);
            CloseLB.TabIndex = 1;
            CloseLB.Text = "X";
            CloseLB.TextAlign = ContentAlignment.MiddleCenter;
            CloseLB.Click += CloseLBClick;
            // 
            // BackgroundForm
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = SystemColors.ButtonFace;
            BackgroundImageLayout = ImageLayout.None;
            ClientSize = new Size(380, 243);
            Controls.Add(CloseLB);
            FormBorderStyle = FormBorderStyle.None;
            MinimizeBox = false;
            Name = "BackgroundForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            Text = "Desktop";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
