/*
 * Builds a small WinForms dialog by hand: an icon, a wrapped message and a row of buttons whose
 * DialogResult closes the form, with an optional fade-in driven by a timer. The constructor is
 * private, so Show is the only way in. Show waits for the program's background window handle and,
 * when called off that window's thread, runs itself again there through Invoke. It then shows the
 * box modally and disposes it, which also frees the timer.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace xDialog
{
    /// <summary>
    /// A modal message box that stays on top of the full-screen background form. The first
    /// button is the default (Return); Escape answers Cancel or No.
    /// </summary>
    public sealed class MsgBox : Form
    {
        public enum Buttons
        {
            OK,
            OKCancel,
            YesNo
        }

        public enum BoxIcon
        {
            Error,
            Info,
            Shield
        }

        public enum AnimateStyle
        {
            FadeIn
        }

        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and FadeStep can set Opacity
        /// directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer fadeTimer = new System.Windows.Forms.Timer();

        private MsgBox(string text, string caption, Buttons buttons, BoxIcon icon, AnimateStyle style)
        {
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            // With AutoSize and GrowAndShrink the form fits itself around its controls, so no
            // fixed Size is set.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            PictureBox picture = new PictureBox();
            picture.Image = IconFor(icon).ToBitmap();
            picture.SizeMode = PictureBoxSizeMode.AutoSize;
            picture.Location = new Point(12, 12);

            Label message = new Label();
            message.Text = text;
            // The preferred size with width capped at 480 and no height limit makes long text
            // wrap, and MaximumSize keeps the label from growing wider later.
            message.Size = message.GetPreferredSize(new Size(480, 0));
            message.MaximumSize = new Size(480, 0);
            message.Location = new Point(60, 12);

            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.FlowDirection = FlowDirection.LeftToRight;
            panel.AutoSize = true;
            panel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // The buttons start 16 pixels below the message's bottom edge, which is why the label
            // is sized before this line.
            panel.Location = new Point(60, message.Location.Y + message.Height + 16);

            switch (buttons)
            {
                case Buttons.OK:
                    // With a single button, OK answers both Return and Escape.
                    AcceptButton = CancelButton = AddButton(panel, "OK", DialogResult.OK);
                    break;
                case Buttons.OKCancel:
                    AcceptButton = AddButton(panel, "OK", DialogResult.OK);
                    CancelButton = AddButton(panel, "Cancel", DialogResult.Cancel);
                    break;
                case Buttons.YesNo:
                    AcceptButton = AddButton(panel, "Yes", DialogResult.Yes);
                    CancelButton = AddButton(panel, "No", DialogResult.No);
                    break;
            }

            Controls.Add(picture);
            Controls.Add(message);
            Controls.Add(panel);

            // Opacity starts at 0 and the timer starts on Load, before the form is first seen.
            // Each 20 ms tick adds 0.1, so the box is fully opaque after about ten ticks, roughly
            // 200 ms.
            if (style == AnimateStyle.FadeIn)
            {
                Opacity = 0;
                fadeTimer.Interval = 20;
                fadeTimer.Tick += FadeStep;
                Load += delegate { fadeTimer.Start(); };
            }
        }

        private static Button AddButton(FlowLayoutPanel panel, string text, DialogResult result)
        {
            Button button = new Button();
            button.Text = text;
            button.DialogResult = result;
            panel.Controls.Add(button);
            return button;
        }

        private static Icon IconFor(BoxIcon icon)
        {
            switch (icon)
            {
                case BoxIcon.Error:
                    return SystemIcons.Error;
                case BoxIcon.Shield:
                    return SystemIcons.Shield;
                default:
                    return SystemIcons.Information;
            }
        }

        private void FadeStep(object sender, EventArgs e)
        {
            // Math.Min caps the value at 1.0, so the stop check below is met exactly.
            Opacity = Math.Min(1.0, Opacity + 0.1);
            if (Opacity >= 1.0)
                fadeTimer.Stop();
        }

        /// <summary>
        /// Shows the message and waits; returns the DialogResult of the button pressed.
        /// </summary>
        public static DialogResult Show(string text, string caption, Buttons buttons, BoxIcon icon, AnimateStyle style)
        {
            // The full-screen background form (Program.bhandle) owns the box: it is shown from
            // that form's thread, so one thread does all the drawing, as Mono's needs.
            SpinWait.SpinUntil(() => Zenvatra.Program.bhandle != IntPtr.Zero, 5000);
            // SpinUntil waits at most 5000 ms. If the handle is still zero or belongs to no form,
            // owner is null and the box is shown on the calling thread with no owner.
            Control owner = Control.FromHandle(Zenvatra.Program.bhandle);
            if (owner != null && owner.InvokeRequired)
                return (DialogResult)owner.Invoke(new Func<DialogResult>(() => Show(text, caption, buttons, icon, style)));
            using (MsgBox box = new MsgBox(text, caption, buttons, icon, style))
            {
                return box.ShowDialog();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                fadeTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
