// Stand-in for DevExpress's XtraMessageBox, a commercial UI library that can't be had here: it
// hands on to the Windows Forms message box.
using System.Windows.Forms;

namespace DevExpress.XtraEditors
{
    public static class XtraMessageBox
    {
        public static DialogResult Show(string text, string caption)
        {
            return MessageBox.Show(text, caption);
        }
    }
}
