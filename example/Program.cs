// The host's part, as the IDE does it: makes a setting for a working folder, creates the Git
// provider, logs in and runs one job a line from standard input through IVersionControlProvider.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quest.VersionControl.Common;
using Quest.VersionControl.GIT;

namespace Example
{
    internal static class Program
    {
        /// <summary>
        /// The provider's prompts and the properties dialog open Windows Forms dialogs on this
        /// thread, and Windows Forms expects a single-threaded apartment for them.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Exit codes are 2 for bad usage, 1 when login fails, and 0 once standard input ends.
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Example.exe FOLDER [USERNAME PASSWORD]");
                return 2;
            }

            // The argument becomes an absolute path, so the file words joined to it below give
            // full paths. For example, "repo" run from C:\work gives C:\work\repo.
            string root = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
            var setting = new ProviderSetting
            {
                RootFolder = root,
                Username = args.Length > 1 ? args[1] : "",
                Password = Util.Encrypt(args.Length > 2 ? args[2] : ""),
                CustomSettings = new GitProperties()
            };
            IVersionControlProvider provider = new GitProvider();
            try
            {
                // Only VersionControlException is caught here, and a folder without a repository
                // raises one. Any other exception leaves Main.
                provider.Login(setting);
            }
            catch (VersionControlException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }

            string line;
            // ReadLine returns null at the end of input, which stops the loop.
            while ((line = Console.ReadLine()) != null)
            {
                // A null separator splits on any whitespace, and runs of it give no empty words. A
                // blank line therefore has zero words, and a file name cannot contain spaces.
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                // Every word after the command is joined to root, even for "revision" and "items",
                // whose first such word is a revision and not a file.
                List<string> files = words.Skip(1).Select(f => Path.Combine(root, f)).ToList();
                try
                {
                    // Any failure, including too few words for a command, is printed and the next
                    // line is read.
                    Run(provider, setting, words, files);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            return 0;
        }

        private static void Run(IVersionControlProvider provider, ProviderSetting setting, string[] words, List<string> files)
        {
            string root = setting.RootFolder;
            switch (words[0])
            {
                case "status":
                    Print(provider.GetFolderStatus(root, true));
                    break;
                case "history":
                    // int.MaxValue puts no limit on the number of history entries.
                    Print(provider.GetHistory(root, files, int.MaxValue));
                    break;
                case "add":
                    Print(provider.Add(root, files, null));
                    break;
                case "commit":
                    var options = provider.CommitPrompt("Commit", Items(files));
                    if (options == null)
                    {
                        Console.WriteLine("cancelled");
                        break;
                    }
                    // The status names are full paths, so they can be matched against the joined
                    // file paths.
                    var known = new HashSet<string>(provider.GetFolderStatus(root, true).Select(i => i.Name));
                    // A file the status does not list counts as added. A listed file that is gone
                    // from disk counts as deleted, and the rest count as modified. For example,
                    // with a.sql tracked and deleted and c.sql new, "commit a.sql c.sql" gives
                    // added [c.sql], modified [] and deleted [a.sql].
                    var added = files.Where(f => !known.Contains(f)).ToList();
                    var deleted = files.Where(f => known.Contains(f) && !File.Exists(f)).ToList();
                    var modified = files.Except(added).Except(deleted).ToList();
                    Print(provider.SubmitChanges(root, added, modified, deleted, options));
                    break;
                case "revision":
                    // For "revision abc a.sql out.sql", words[1] is the revision "abc", files[1]
                    // is root\a.sql and files[2] is root\out.sql. files[0] (root\abc) is unused.
                    Print(new[] { provider.GetRevision(root, files[1], files[2], new RevisionInfo { Revision = words[1] }) });
                    break;
                case "items":
                    Print(provider.GetRevisionItems(root, words[1]));
                    break;
                case "pull":
                    // The prompt lists every file the status reports, and its answer only decides
                    // whether Pull runs.
                    if (provider.GetLatestPrompt("Get Latest", Items(provider.GetFolderStatus(root, true).Select(i => i.Name))) != null)
                        provider.Pull();
                    else
                        Console.WriteLine("cancelled");
                    break;
                case "push":
                    provider.Push();
                    break;
                case "properties":
                    // forceDialog true always shows the dialog. Login runs again so the provider
                    // picks up the edited identity.
                    provider.SetupProperties(null, setting, true, false);
                    provider.Login(setting);
                    break;
                case "display":
                    Console.WriteLine(provider.GetDisplayData().OuterXml);
                    break;
                default:
                    Console.WriteLine("unknown command: " + words[0]);
                    break;
            }
        }

        private static List<ICommitItemInfo> Items(IEnumerable<string> names)
        {
            return names.Select(n => (ICommitItemInfo)new CommitItemInfo { Name = n }).ToList();
        }

        /// <summary>
        /// Each entry prints as one tab-separated line. A null column prints as empty text, so an
        /// unset time and a false Success show nothing. Trailing newlines in commit messages are
        /// trimmed.
        /// </summary>
        private static void Print(IEnumerable<IRevisionInfo> infos)
        {
            foreach (var r in infos)
            {
                Console.WriteLine(string.Join("\t", r.Status, r.Name, r.Revision, r.Locker,
                    r.TimeStamp == default(DateTime) ? null : r.TimeStamp.ToString("s"),
                    r.Message?.TrimEnd(), r.Success ? "Success" : null));
            }
        }
    }
}
