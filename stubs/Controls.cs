// Stand-in for the IDE's shared version-control dialogs (Quest.VersionControl.Controls), which
// can't be had here: plain Windows Forms dialogs that list the items and return the user's answer.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Quest.VersionControl.Common;

namespace Quest.VersionControl.Controls
{
    public static class CommitDialog
    {
        /// <summary>Returns the typed comment, or null when cancelled.</summary>
        public static IActionOptions ShowDialog(string caption, ICollection<ICommitItemInfo> items)
        {
            return ItemsDialog.Show(caption, items, true);
        }
    }

    public static class GetLatestDialog
    {
        /// <summary>Returns options without a comment, or null when cancelled.</summary>
        public static IActionOptions ShowDialog(string caption, ICollection<ICommitItemInfo> items)
        {
            return ItemsDialog.Show(caption, items, false);
        }
    }

    internal static class ItemsDialog
    {
        public static IActionOptions Show(string caption, ICollection<ICommitItemInfo> items, bool withComment)
        {
            using (var form = new Form { Text = caption, Width = 480, Height = 360, StartPosition = FormStartPosition.CenterScreen })
            {
                var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
                list.Items.AddRange(items.Select(i => (object)i.Name).ToArray());
                var comment = new TextBox { Dock = DockStyle.Bottom, Multiline = true, Height = 80 };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                buttons.Controls.AddRange(new Control[] { cancel, ok });

                form.Controls.Add(list);
                if (withComment)
                {
                    form.Controls.Add(new Label { Text = "Comment:", Dock = DockStyle.Bottom, AutoSize = true });
                    form.Controls.Add(comment);
                    form.ActiveControl = comment;
                }
                form.Controls.Add(buttons);
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                if (form.ShowDialog() != DialogResult.OK)
                    return null;
                return new ActionOptions { Comment = withComment ? comment.Text : null };
            }
        }
    }
}
