/*
 * Lets the user edit the full name and email held in the setting's GitProperties, through a modal
 * Windows Forms dialog. The text boxes are filled from a Clone of the current properties, so
 * nothing is written before OK. After OK, the edited object replaces CustomSettings only when
 * Equals reports a difference from the original. Cancel or closing the form leaves the setting
 * untouched.
 */
using System.Windows.Forms;
using Quest.VersionControl.Common;

namespace Quest.VersionControl.GIT
{
    /// <summary>
    /// Edits the setting's GitProperties, the identity that commits are signed with. A changed
    /// copy is stored in settings.CustomSettings on OK; the provider reads it at the next Login.
    /// </summary>
    internal static class PropertiesDialog
    {
        public static void ShowDialog(IProviderSetting settings)
        {
            // A missing CustomSettings, or one of another type, starts the dialog from blank
            // properties.
            var original = settings.CustomSettings as GitProperties ?? new GitProperties();
            var props = (GitProperties)original.Clone();

            using (var form = new Form { Text = "GIT Properties", Width = 400, Height = 140, StartPosition = FormStartPosition.CenterScreen })
            {
                var table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(8) };
                table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                // The tests find these boxes by the names "fullName" and "emailAddress", so
                // renaming them breaks those tests.
                var fullName = new TextBox { Name = "fullName", Text = props.FullName, Dock = DockStyle.Fill };
                var emailAddress = new TextBox { Name = "emailAddress", Text = props.EmailAddress, Dock = DockStyle.Fill };
                table.Controls.Add(new Label { Text = "Full name:", AutoSize = true, Anchor = AnchorStyles.Left });
                table.Controls.Add(fullName);
                table.Controls.Add(new Label { Text = "Email:", AutoSize = true, Anchor = AnchorStyles.Left });
                table.Controls.Add(emailAddress);

                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                buttons.Controls.AddRange(new Control[] { cancel, ok });
                form.Controls.Add(table);
                form.Controls.Add(buttons);
                // Enter presses OK and Esc presses Cancel, and the tests click these same two
                // buttons.
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                if (form.ShowDialog() != DialogResult.OK)
                    return;

                props.FullName = fullName.Text;
                props.EmailAddress = emailAddress.Text;
                // An OK with no edits keeps the same stored object.
                if (!props.Equals(original))
                    settings.CustomSettings = props;
            }
        }
    }
}
