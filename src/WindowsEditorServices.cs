using System.Drawing;
using System.Windows.Forms;

namespace KeyPress
{
    /// <summary>
    /// The editor services of the desktop: the working area of the screen under the mouse, the
    /// standard open-file dialog for choosing a program, and an error message box.
    /// </summary>
    internal sealed class WindowsEditorServices : IEditorServices
    {
        public Rectangle WorkingArea
        {
            get { return Screen.FromPoint(Cursor.Position).WorkingArea; }
        }

        /// <summary>
        /// Returns the chosen .exe or .lnk path, or null when the dialog is cancelled.
        /// Shortcuts are returned as shortcuts, not as their targets.
        /// </summary>
        public string ChooseProgram(IWin32Window owner)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Choose an application";
                dialog.Filter = "Applications (*.exe;*.lnk)|*.exe;*.lnk|All files (*.*)|*.*";
                dialog.DereferenceLinks = false;
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : null;
            }
        }

        public void ShowError(IWin32Window owner, string genericMessage)
        {
            MessageBox.Show(owner, genericMessage, "KeyPress", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
