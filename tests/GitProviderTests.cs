/*
 * Checks GitProvider against real Git repositories that LibGit2Sharp creates in temporary folders
 * and reads back after each action. A test makes its folders and repositories with NewFolder or
 * NewRepo, logs a provider in through Setting and Open, and commits files through Save or
 * SubmitChanges. Tests that show a modal form call Answer first, because the call that shows the
 * form blocks until the form closes. Dispose deletes every folder the test created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LibGit2Sharp;
using Quest.VersionControl.Common;
using Quest.VersionControl.GIT;
using Xunit;

public class GitProviderTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so this list holds
    /// only the current test's folders.
    /// </summary>
    private readonly List<string> folders = new List<string>();
    /// <summary>
    /// This shared empty list is passed for unused change kinds, so nothing may add to it.
    /// </summary>
    private static readonly List<string> None = new List<string>();

    public void Dispose()
    {
        folders.ForEach(f => Directory.Delete(f, true));
    }

    private string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        folders.Add(folder);
        return folder;
    }

    private string NewRepo()
    {
        string folder = NewFolder();
        Repository.Init(folder);
        return folder;
    }

    private static ProviderSetting Setting(string root, string name = "", string email = "")
    {
        // Name and email default to empty, which gives a blank commit identity.
        return new ProviderSetting { RootFolder = root, Username = "", Password = Util.Encrypt(""),
                                     CustomSettings = new GitProperties { FullName = name, EmailAddress = email } };
    }

    private static IVersionControlProvider Open(ProviderSetting setting)
    {
        IVersionControlProvider provider = new GitProvider();
        provider.Login(setting);
        return provider;
    }

    private static void Save(IVersionControlProvider provider, string file, string text, string comment)
    {
        File.WriteAllText(file, text);
        // The file goes in the modified list even when it is new, and the folder is the file's own
        // directory. For example, root\sub is passed for root\sub\a.sql, and the file still ends
        // up committed.
        provider.SubmitChanges(Path.GetDirectoryName(file), None, new List<string> { file }, None,
                               new ActionOptions { Comment = comment });
    }

    /// <summary>Acts on the next modal form as soon as the calling thread shows it.</summary>
    private static void Answer(Action<Form> act)
    {
        // This is the Windows Forms timer. Its Tick runs on the calling thread's message loop,
        // which keeps pumping while ShowDialog blocks. Ticks are ignored until the last open form
        // is visible, and the timer disposes itself so it acts on one form only.
        var timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            Form form = Application.OpenForms.Cast<Form>().LastOrDefault();
            if (form == null || !form.Visible)
                return;
            timer.Dispose();
            act(form);
        };
        timer.Start();
    }

    private static void Confirm(Form form, string name, string email)
    {
        // Find searches nested controls, so it reaches the boxes inside the layout panel. [0]
        // throws if a name is missing.
        form.Controls.Find("fullName", true)[0].Text = name;
        form.Controls.Find("emailAddress", true)[0].Text = email;
        form.AcceptButton.PerformClick();
    }

    [Fact]
    public void LoginOnFolderThatIsNoRepositoryThrows()
    {
        var e = Assert.Throws<VersionControlException>(() => Open(Setting(NewFolder())));
        Assert.Equal("GIT repository was not found. Change working folder.", e.Message);
    }

    [Fact]
    public void AddCreatesMissingFileAndReportsExistingOne()
    {
        string root = NewRepo();
        var provider = Open(Setting(root));
        string file = Path.Combine(root, "a.sql");

        // A null Message means the add succeeded. The file is created empty, and adding it a
        // second time reports a failure message instead.
        Assert.Null(provider.Add(root, new List<string> { file }, null).Single().Message);
        Assert.Equal(0, new FileInfo(file).Length);
        Assert.Equal("Failed to add " + file, provider.Add(root, new List<string> { file }, null).Single().Message);
    }

    [Fact]
    public void SubmitChangesCommitsAddedModifiedAndDeletedFiles()
    {
        string root = NewRepo();
        var provider = Open(Setting(root, "Jane Doe", "jane@example.org"));
        string a = Path.Combine(root, "a.sql"), b = Path.Combine(root, "b.sql"), c = Path.Combine(root, "c.sql");
        File.WriteAllText(a, "a");
        File.WriteAllText(b, "b");
        // The first commit adds a and b, and the second commit then carries one file of each kind.
        provider.SubmitChanges(root, new List<string> { a, b }, None, None, new ActionOptions { Comment = "first" });
        File.WriteAllText(c, "c");
        File.WriteAllText(a, "a2");
        File.Delete(b);

        var items = provider.SubmitChanges(root, new List<string> { c }, new List<string> { a }, new List<string> { b },
                                           new ActionOptions { Comment = "second" });

        Assert.Equal(new[] { a + " ItemIsModified", b + " ItemIsDeleted", c + " ItemIsAdded" },
                     items.Select(i => i.Name + " " + i.Status).OrderBy(s => s));
        using (var repo = new Repository(root))
        {
            Assert.Equal("second", repo.Head.Tip.MessageShort);
            Assert.Equal("Jane Doe", repo.Head.Tip.Author.Name);
            Assert.Equal("jane@example.org", repo.Head.Tip.Committer.Email);
            // After the delete, the tip's tree holds only a.sql and c.sql.
            Assert.Equal(new[] { "a.sql", "c.sql" }, repo.Head.Tip.Tree.Select(t => t.Name));
        }
        // With nothing to commit, LibGit2Sharp's EmptyCommitException reaches the caller
        // unwrapped.
        Assert.Throws<EmptyCommitException>(() => provider.SubmitChanges(root, None, None, None, new ActionOptions { Comment = "none" }));
    }

    [Fact]
    public void GetFolderStatusListsTheTipsFiles()
    {
        string root = NewRepo();
        var provider = Open(Setting(root));
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        string file = Path.Combine(root, "sub", "a.sql");
        Save(provider, file, "a", "first");

        // With a single committed file, the status has one entry under its full path.
        var item = provider.GetFolderStatus(root, true).Single();

        Assert.Equal(file, item.Name);
        using (var repo = new Repository(root))
            Assert.Equal(repo.Head.Tip["sub/a.sql"].Target.Sha, item.Revision);
        Assert.Equal("first", item.Message.Trim());
        Assert.Equal(StatusType.ItemIsLocal, item.Status);
        File.WriteAllText(file, "changed");
        // Editing the file on disk changes its status to modified.
        Assert.Equal(StatusType.ItemIsModified, provider.GetFolderStatus(root, true).Single().Status);
    }

    [Fact]
    public void HistoryRevisionsAndRevisionItems()
    {
        string root = NewRepo();
        var provider = Open(Setting(root));
        string file = Path.Combine(root, "a.sql"), other = Path.Combine(root, "b.sql");
        Save(provider, file, "one", "first");
        Save(provider, other, "b", "other");
        Save(provider, file, "two", "second");

        var history = provider.GetHistory(root, new List<string> { file }, 10);

        // History runs newest first, messages keep their trailing newline, and Locker is the same
        // fixed text on every entry.
        Assert.Equal(new[] { "second\n", "first\n" }, history.Select(h => h.Message));
        Assert.All(history, h => Assert.Equal("TOAD", h.Locker));
        string older = Path.Combine(root, "older.sql"), working = Path.Combine(root, "working.sql");
        // history[1] is the older commit, whose content for a.sql was "one".
        provider.GetRevision(root, file, older, history[1]);
        Assert.Equal("one", File.ReadAllText(older));
        File.WriteAllText(working, "");
        provider.GetRevision(root, file, working, new RevisionInfo());
        Assert.Equal("two", File.ReadAllText(working));
        // b.sql did not exist in that commit, so the call fails and writes no output file.
        Assert.False(provider.GetRevision(root, other, Path.Combine(root, "none.sql"), history[1]).Success);
        Assert.False(File.Exists(Path.Combine(root, "none.sql")));
        // The first commit changed only a.sql, which is listed by its relative name as added.
        var item = provider.GetRevisionItems(root, history[1].Revision).Single();
        Assert.Equal("a.sql", item.Name);
        Assert.Equal(StatusType.ItemIsAdded, item.Status);

        // A merge commit, made as a merge that stopped before its commit is.
        File.WriteAllText(Path.Combine(root, ".git", "MERGE_HEAD"), history[1].Revision + "\n");
        // The next commit takes the MERGE_HEAD commit as a second parent. That is why history of
        // both files lists each of the four messages once.
        Save(provider, other, "merged", "merge");
        Assert.Equal(new[] { "first", "merge", "other", "second" },
                     provider.GetHistory(root, new List<string> { file, other }, 10).Select(h => h.Message.Trim()).OrderBy(m => m));
        using (var repo = new Repository(root))
            Assert.Equal(StatusType.ItemIsModified, provider.GetRevisionItems(root, repo.Head.Tip.Sha).Single().Status);
    }

    [Fact]
    public void PushAndPullBetweenClonesAndTheirFailuresShown()
    {
        // The seed repository gets one commit and is cloned bare to act as the shared remote. Two
        // working clones are then made from it.
        string seed = NewRepo(), bare = NewFolder(), one = NewFolder(), two = NewFolder();
        Save(Open(Setting(seed)), Path.Combine(seed, "a.sql"), "a", "first");
        Repository.Clone(seed, bare, new CloneOptions { IsBare = true });
        Repository.Clone(bare, one);
        Repository.Clone(bare, two);
        var first = Open(Setting(one));
        var second = Open(Setting(two));

        Save(first, Path.Combine(one, "a.sql"), "pushed", "second");
        first.Push();
        // The second clone fast-forwards to the pushed commit.
        second.Pull();
        Assert.Equal("pushed", File.ReadAllText(Path.Combine(two, "a.sql")));

        Save(first, Path.Combine(one, "a.sql"), "again", "third");
        first.Push();
        // An uncommitted edit to a.sql meets the newer remote a.sql, so the pull shows a message
        // captioned "Pull - Conflict". The clone stays behind the remote, so the following push is
        // rejected with "Push - Conflict".
        File.WriteAllText(Path.Combine(two, "a.sql"), "local");
        var captions = new List<string>();
        Answer(f => { captions.Add(f.Text); f.Close(); });
        second.Pull();
        Save(second, Path.Combine(two, "b.sql"), "b", "behind");
        // Each Answer handles one form, so a new one is set up before each call that shows a form.
        Answer(f => { captions.Add(f.Text); f.Close(); });
        second.Push();
        Assert.Equal(new[] { "Pull - Conflict", "Push - Conflict" }, captions);
    }

    [Fact]
    public void CommitPromptReturnsTheTypedCommentOrNullWhenCancelled()
    {
        IVersionControlProvider provider = new GitProvider();
        var items = new List<ICommitItemInfo> { new CommitItemInfo { Name = "a.sql" } };

        // The comment box is the form's only TextBox, so Single finds it.
        Answer(f => { f.Controls.OfType<TextBox>().Single().Text = "typed"; f.AcceptButton.PerformClick(); });
        Assert.Equal("typed", provider.CommitPrompt("Commit", items).Comment);
        Answer(f => f.CancelButton.PerformClick());
        Assert.Null(provider.CommitPrompt("Commit", items));
    }

    [Fact]
    public void PropertiesDialogSetsTheIdentityOfLaterCommits()
    {
        string root = NewRepo();
        var setting = Setting(root);
        var provider = Open(setting);
        string file = Path.Combine(root, "a.sql");

        Answer(f => Confirm(f, "Jane Doe", "jane@example.org"));
        provider.SetupProperties(null, setting, true, false);
        provider.Login(setting);
        Save(provider, file, "1", "first");
        Answer(f => Confirm(f, "John Roe", "john@example.org"));
        provider.SetupProperties(null, setting, true, false);
        provider.Login(setting);
        Save(provider, file, "2", "second");
        // After a cancelled edit, the setting must still hold this same object.
        object confirmed = setting.CustomSettings;
        Answer(f => { f.Controls.Find("fullName", true)[0].Text = "Nobody"; f.CancelButton.PerformClick(); });
        provider.SetupProperties(null, setting, true, false);

        Assert.Same(confirmed, setting.CustomSettings);
        using (var repo = new Repository(root))
            Assert.Equal(new[] { "John Roe john@example.org", "Jane Doe jane@example.org" },
                         repo.Commits.Select(c => c.Author.Name + " " + c.Author.Email));
    }

    [Fact]
    public void FolderAndPathQueries()
    {
        string root = NewFolder();
        IVersionControlProvider provider = new GitProvider();
        // No Login is needed, and a null setting is accepted.
        string file = provider.CombineFolderPaths(root, "a.sql", null);

        Assert.Equal(Path.Combine(root, "a.sql"), file);
        Assert.False(provider.FileExists(file));
        Assert.True(provider.FolderExists(root));
        // An empty folder has no subfolders.
        Assert.Empty(provider.GetFolderList(root));
        Assert.Equal(root, provider.GetWorkingFolder(root, null));
    }

    [Fact]
    public void GetDisplayDataDisablesUsernameAndPassword()
    {
        var ui = new GitProvider().GetDisplayData().DocumentElement;
        Assert.Equal("ui", ui.Name);
        Assert.Equal(new[] { "username false", "password false" },
                     ui.ChildNodes.Cast<System.Xml.XmlElement>().Select(e => e.Name + " " + e.GetAttribute("enabled")));
    }
}
