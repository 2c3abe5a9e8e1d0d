/*
 * Builds a modal prompt with a label, a text box prefilled from value, and OK and Cancel buttons,
 * then shows it and writes the text box contents back into value whichever button closed it. Enter
 * and Escape act as OK and Cancel through AcceptButton and CancelButton.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DeviceFirmwareUpdaterPC.Utilities.Forms
{
    public class InputBox
    {
        public static DialogResult ShowDialog(string title, string promptText, ref string value)
        {
            var form = new Form();
            var label = new Label();
            var textBox = new TextBox();
            var buttonOk = new Button();
            var buttonCancel = new Button();

            form.Text = title;
            label.Text = promptText;
            textBox.Text = value;

            buttonOk.Text = "OK";
            buttonCancel.Text = "Cancel";
            buttonOk.DialogResult = DialogResult.OK;
            buttonCancel.DialogResult = DialogResult.Cancel;

            // Fixed pixel layout for a 396-wide client area, with the buttons right-aligned below
            // the text box.
            label.SetBounds(9, 20, 372, 13);
            textBox.SetBounds(12, 36, 372, 20);
            buttonOk.SetBounds(228, 72, 75, 23);
            buttonCancel.SetBounds(309, 72, 75, 23);

            label.AutoSize = true;
            textBox.Anchor |= AnchorStyles.Right;
            buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            form.ClientSize = new Size(396, 107);
            form.Controls.AddRange(new Control[] {label, textBox, buttonOk, buttonCancel});
            // Width is the larger of 300 and the label's right edge plus 10: a label ending at 250
            // gives 300, and one ending at 400 gives 410.
            form.ClientSize = new Size(System.Math.Max(300, label.Right + 10), form.ClientSize.Height);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            form.AcceptButton = buttonOk;
            form.CancelButton = buttonCancel;
            // This later assignment replaces CenterScreen, so CenterParent is the position in
            // effect.
            form.StartPosition = FormStartPosition.CenterParent;
            form.ShowIcon = false;
            form.ControlBox = false;

            var dialogResult = form.ShowDialog();
            form.Activate();

            value = textBox.Text;
            // A closed modal form is not disposed by closing; this frees it and its controls.
            form.Dispose();
            return dialogResult;
        }
    }
}
