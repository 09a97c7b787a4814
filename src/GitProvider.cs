/*
 * Implements the version control provider interface over a local Git repository through
 * LibGit2Sharp. Login or InitializeRepository must run first: it records the repository path and
 * the commit identity taken from the setting's GitProperties. Login also keeps the setting itself,
 * whose root folder converts absolute paths to repository-relative ones and whose username and
 * password feed the credentials that Pull and Push use. Each Git operation opens its own
 * Repository in a using block, so no handle stays open between calls. Read operations turn commits
 * and diffs into RevisionInfo records, and SubmitChanges stages files, commits them and reports
 * the new commit's diff the same way.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using LibGit2Sharp;
using Quest.VersionControl.Common;
using Quest.VersionControl.Controls;
using DevExpress.XtraEditors;

namespace Quest.VersionControl.GIT
{
    public class GitProvider : IVersionControlProvider
    {
        /// <summary>
        /// Set only by Login. Credentials, MakeRelative and MakeAbsolute dereference it, so they
        /// need a prior Login, not just InitializeRepository.
        /// </summary>
        private IProviderSetting activeSetting;
        /// <summary>
        /// Assigned only in InitializeRepositoryInternal from what Repository.Init returns for the
        /// root folder. Every method that opens a Repository reads it, and it keeps its previous
        /// value when the setting has no root folder.
        /// </summary>
        private string repoPath;
        /// <summary>
        /// The name here and the email below are copied from the setting's GitProperties on
        /// initialize or login. While they stay empty, UserSignature substitutes "TOAD".
        /// </summary>
        private string fullName = "";
        private string emailAddress = "";

        /// <summary>
        /// Built on first use by the Credentials property, then reused for every fetch and push.
        /// </summary>
        private LibGit2Sharp.Handlers.CredentialsHandler credentials;


        #region IVersionControlProvider Members


        /// <summary>
        /// The handler is created once but reads activeSetting each time LibGit2Sharp invokes it,
        /// so a later Login with other credentials takes effect without rebuilding it. The stored
        /// password is decrypted on every invocation, and the URL and credential-type arguments are
        /// not consulted.
        /// </summary>
        private LibGit2Sharp.Handlers.CredentialsHandler Credentials
        {
            get
            {
                if (credentials == null)
                {
                    credentials = (_url, _user, _cred) => new LibGit2Sharp.UsernamePasswordCredentials { Username = activeSetting.Username, Password = Util.Decrypt(activeSetting.Password) };
                }

                return credentials;
            }
        }

        private LibGit2Sharp.Signature UserSignature
        {
            get
            {
                // Built at each use, so it carries the identity of the last Login and the time of
                // this pull or commit. An empty name or email falls back to "TOAD".
                return new LibGit2Sharp.Signature(string.IsNullOrEmpty(fullName) ? "TOAD" : fullName, string.IsNullOrEmpty(emailAddress) ? "TOAD" : emailAddress, DateTime.Now);
            }
        }

        public IProviderSetting ActiveSetting
        {
            get { return this.activeSetting; }
        }

        public bool HasProperties
        {
            get { return true; }
        }

        public bool HasSubtypes
        {
            get { return false; }
        }

        public bool WorkingFolderIsMirror
        {
            get { return false; }
        }

        /// <summary>
        /// Only creates missing files, as empty files on disk; nothing is staged, so a new file
        /// reaches the repository when SubmitChanges stages it. Example: for a.sql, which exists,
        /// and b.sql, which does not, the result is a.sql failed with the message, then b.sql
        /// succeeded, in input order.
        /// </summary>
        public List<IRevisionInfo> Add(string folder, List<string> files, IActionOptions options)
        {
            List<IRevisionInfo> revisions = new List<IRevisionInfo>();

            foreach (string file in files)
            {
                // A file that already exists is reported as a failure.
                if (File.Exists(file))
                {
                    revisions.Add(Info(folder, file, false,
                                       Util.GetString(typeof (GitProvider), "Failed to add {0}", file)));
                }

                else
                {
                    File.Create(file).Dispose();
                    revisions.Add(Info(folder, file, true, null));
                }
            }

            return revisions;
        }

        public void ClearCache(string folder, List<string> files)
        {
        }

        public string CombineFolderPaths(string root, string append, IProviderSetting providerSetting)
        {
            return Path.Combine(root, append);
        }

        public void Commit(string folder, List<string> files)
        {
        }

        public IActionOptions CommitPrompt(string caption, ICollection<ICommitItemInfo> items)
        {
            return CommitDialog.ShowDialog(caption, items);
        }

        public bool FileExists(string vcfile)
        {
            return File.Exists(vcfile);
        }

        public string FixFilename(string file, IProviderSetting settings)
        {
            return file;
        }

        public bool FolderExists(string folder)
        {
            return Directory.Exists(folder);
        }

        /// <summary>
        /// Returns null rather than an empty list, as GetSubtypeIds also does.
        /// </summary>
        public List<string> GetDefaultServerList(IProviderSetting settings)
        {
            return null;
        }

        /// <summary>
        /// Builds a ui root element holding a username element and a password element, each with
        /// its enabled attribute set to false.
        /// </summary>
        public XmlDocument GetDisplayData()
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("ui"));

            XmlElement e = (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement("username"));
            e.SetAttribute("enabled", "false");

            e = (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement("password"));
            e.SetAttribute("enabled", "false");

            return doc;
        }

        public string GetFolder(IProviderSetting setting, string workingDirectory)
        {
            return workingDirectory;
        }

        public List<string> GetFolderList(string folder)
        {
            return new List<string>();
        }

        /// <summary>
        /// Reports what is committed at the tip, not the contents of the folder: one entry per file
        /// in the tip commit, or an empty list when the branch has no commits yet. Files that exist
        /// only in the working folder or the index never appear.
        /// </summary>
        public IList<IRevisionInfo> GetFolderStatus(string folder, bool recursive)
        {
            var items = new List<IRevisionInfo>();

            using (var repo = new Repository(repoPath))
            {
                var status = repo.RetrieveStatus();

                var tip = repo.Head.Tip;

                if (tip != null)
                {
                    // Diffs an empty tree against the tip, so every file in the tip comes back as
                    // an entry. Each entry is tagged with the tip commit's message and author
                    // rather than its own history, and with its state in the working folder.
                    var patch = repo.Diff.Compare<Patch>(null, tip.Tree);

                    if (patch != null)
                    {
                        foreach (var entry in patch)
                        {
                            var info = new RevisionInfo();

                            info.Name = MakeAbsolute(entry.Path);
                            // This is the blob id of the file at the tip, not the tip commit's
                            // SHA, so it changes only when that file's committed content changes.
                            info.Revision = entry.Oid.Sha;
                            info.Message = tip.Message;
                            info.Locker = tip.Author.Name;
                            info.TimeStamp = tip.Author.When.LocalDateTime;
                            // Looked up by the repository-relative entry.Path. Example: a
                            // committed file edited on disk has state ModifiedInWorkdir, which
                            // matches neither of the first two tests and becomes ItemIsModified; a
                            // file removed from disk carries DeletedFromWorkdir and becomes
                            // ItemIsDeleted.
                            var state = status[entry.Path].State;
                            info.Status = state == FileStatus.Unaltered || state == FileStatus.Nonexistent ? StatusType.ItemIsLocal
                                : state.HasFlag(FileStatus.DeletedFromWorkdir) || state.HasFlag(FileStatus.DeletedFromIndex) ? StatusType.ItemIsDeleted
                                : StatusType.ItemIsModified;

                            items.Add(info);
                        }
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Results for all requested files go into one list, file after file. Each incoming path is
        /// first made relative to the root folder, because the repository's commit and tree lookups
        /// take repository-relative paths.
        /// </summary>
        public List<IRevisionInfo> GetHistory(string folder, List<string> files, int count)
        {
            var revisions = new List<IRevisionInfo>();

            using (var repo = new Repository(repoPath))
            {
                foreach (var filePath in files)
                {
                    string path = MakeRelative(filePath);

                    try
                    {
                        // QueryBy follows the file across renames, so Name is the path the file
                        // had in that commit.
                        var logs = repo.Commits.QueryBy(path).ToList();

                        foreach (var log in logs)
                        {
                            var info = new RevisionInfo();
                            info.Name = log.Path;
                            info.Revision = log.Commit.Sha;
                            info.Success = true;
                            info.Locker = log.Commit.Author.Name;
                            info.TimeStamp = log.Commit.Author.When.LocalDateTime;
                            info.Message = log.Commit.Message;

                            revisions.Add(info);
                        }
                    }

                    catch (Exception)
                    {
                        // Fallback when QueryBy throws, as it does on a history with merges. The
                        // whole history is walked, keeping only commits whose own diff touches
                        // this path.
                        foreach (var commit in repo.Commits)
                        {

                            // A commit is kept only if the path exists in its tree and its diff
                            // against the first parent lists that path. The break keeps one record
                            // per commit. A commit that deleted the file is not listed, since the
                            // path is no longer in its tree.
                            if (commit != null && commit.Tree[path] != null)
                            {
                                var patch = GetPatch(repo, commit);
                                foreach (var entry in patch)
                                {
                                    if (entry.Path.Equals(path))
                                    {
                                        var info = new RevisionInfo();
                                        info.Name = commit.Tree[path].Path;
                                        info.Revision = commit.Sha;
                                        info.Success = true;
                                        info.Locker = commit.Author.Name;
                                        info.TimeStamp = commit.Author.When.LocalDateTime;
                                        info.Message = commit.Message;

                                        revisions.Add(info);
                                        break;
                                    }
                                }
                            }

                        }
                    }
                }
            }

            return revisions;
        }

        public IActionOptions GetLatestPrompt(string caption, ICollection<ICommitItemInfo> items)
        {
            return GetLatestDialog.ShowDialog(caption, items);
        }

        /// <summary>
        /// The commit is found by walking repo.Commits and comparing full SHAs. A shortened SHA, or
        /// a commit not reached by that walk, yields Success false and no file is written.
        /// </summary>
        public IRevisionInfo GetRevision(string folder, string filename, string outFilename, IRevisionInfo revision)
        {
            bool success = false;

            if (revision.Revision != null)
            {
                using (var repo = new Repository(repoPath))
                {
                    var commit = repo.Commits
                        .Where(x => x.Sha == revision.Revision)
                        .FirstOrDefault();

                    if (commit != null)
                    {
                        // Path lookup in the commit is relative to the repository root. A path
                        // missing from the commit gives no blob.
                        var blob = commit[MakeRelative(filename)]?.Target as Blob;
                        if (blob != null)
                        {
                            // The blob is decoded to text and written with File.CreateText, which
                            // replaces any existing outFilename.
                            string text = blob.GetContentText();
                            using (var sw = File.CreateText(outFilename))
                            {
                                sw.Write(text);
                                sw.Flush();
                                sw.Close();

                                success = true;
                            }
                        }
                    }
                }
            }

            else
            {
                // When there is no revision, the working copy is copied instead, over an
                // existing outFilename as the revision is.
                File.Copy(filename, outFilename, true);
                success = true;
            }

            // Success is false when the revision or the file in it was not found.
            return new RevisionInfo { Name = filename, Revision = revision.Revision, Success = success };
        }

        /// <summary>
        /// Lists the files the given commit changed against its first parent. Names here stay
        /// repository-relative, whereas SubmitChanges and GetFolderStatus make them absolute. An
        /// unknown SHA gives an empty list, and Revision holds each file's blob id rather than the
        /// commit SHA.
        /// </summary>
        public IList<IRevisionInfo> GetRevisionItems(string pathDir, string revision)
        {
            var items = new List<IRevisionInfo>();

            using (var repo = new Repository(repoPath))
            {
                var commit = repo.Commits
                    .Where(x => x.Sha == revision)
                    .FirstOrDefault();

                if (commit != null)
                {
                    var patch = GetPatch(repo, commit);

                    foreach (var entry in patch)
                    {
                        var info = new RevisionInfo();
                        info.Name = entry.Path;
                        info.Revision = entry.Oid.Sha;
                        info.Message = commit.Message;
                        info.Locker = commit.Author.Name;
                        info.TimeStamp = commit.Author.When.LocalDateTime;
                        info.Status = GetStatusType(entry.Status);

                        items.Add(info);
                    }
                }
            }

            return items;
        }

        public List<string> GetSubtypeIds(bool allowInternet)
        {
            return null;
        }

        public string GetWorkingFolder(string folder, IProviderSetting settings)
        {
            return folder;
        }

        /// <summary>
        /// Unlike Login, leaves activeSetting unchanged.
        /// </summary>
        public void InitializeRepository(IProviderSetting settings)
        {
            InitializeRepositoryInternal(settings, true);
        }

        /// <summary>
        /// activeSetting is assigned before the repository check, so it already holds the new
        /// setting even if initialization throws.
        /// </summary>
        public void Login(IProviderSetting settings)
        {
            activeSetting = settings;
            InitializeRepositoryInternal(settings, false);
        }

        public void Logoff()
        {
        }

        public void Pull()
        {
            using (var repo = new Repository(repoPath))
            {
                // Fetching uses the cached credentials handler; merge options stay at LibGit2Sharp
                // defaults.
                var fetchOptions = new LibGit2Sharp.FetchOptions { CredentialsProvider = Credentials };


                var mergeOptions = new LibGit2Sharp.MergeOptions();
                var pullOptions = new LibGit2Sharp.PullOptions
                {
                    FetchOptions = fetchOptions,
                    MergeOptions = mergeOptions
                };

                try
                {
                    // Pulls with the user's signature and the stored credentials. Only
                    // CheckoutConflictException is caught and shown; other failures propagate to
                    // the caller.
                    CheckMergeResult(LibGit2Sharp.Commands.Pull(repo, UserSignature, pullOptions));
                }
                catch (CheckoutConflictException e)
                {
                    XtraMessageBox.Show(e.Message, "Pull - Conflict");
                }

            }
        }

        /// <summary>
        /// Pushes the current branch to the remote and upstream it tracks. Any failure, including
        /// authentication or network errors, is shown in a message box titled as a conflict and is
        /// not rethrown, so the method returns normally.
        /// </summary>
        public void Push()
        {
            using (var repo = new Repository(repoPath))
            {
                var pushOptions = new LibGit2Sharp.PushOptions
                {
                    CredentialsProvider = Credentials
                };

                try
                {
                    repo.Network.Push(repo.Head, pushOptions);
                }

                catch (Exception e)
                {
                    XtraMessageBox.Show(e.Message, "Push - Conflict");
                }
            }
        }

        public void SetupProperties(Form parentForm, IProviderSetting settings, bool forceDialog,
                                    bool readOnlyCriticalProperties)
        {
            PropertiesDialog.ShowDialog(settings);
        }

        /// <summary>
        /// Stages each non-empty list, then makes one commit of everything now in the index, which
        /// can include changes staged earlier outside these lists. The result describes that
        /// commit's diff against its first parent, one record per changed file with an absolute
        /// name, so it reports what was actually committed rather than echoing the input lists.
        /// </summary>
        public List<IRevisionInfo> SubmitChanges(string folder, List<string> addedFiles, List<string> modifiedFiles,
                                                 List<string> deletedFiles, IActionOptions options)
        {
            var items = new List<IRevisionInfo>();

            using (var repo = new Repository(repoPath))
            {
                if (addedFiles.Count > 0)
                {
                    Commands.Stage(repo, addedFiles);
                }

                if (modifiedFiles.Count > 0)
                {
                    Commands.Stage(repo, modifiedFiles);
                }

                if (deletedFiles.Count > 0)
                {
                    // Stage the file deletion
                    Commands.Stage(repo, deletedFiles);
                }

                // Author and committer are the user's signature. With nothing staged,
                // LibGit2Sharp throws EmptyCommitException.
                var commit = repo.Commit(options.Comment, UserSignature, UserSignature);

                if (commit != null)
                {
                    var patch = GetPatch(repo, commit);

                    foreach (var entry in patch)
                    {
                        var info = new RevisionInfo();
                        info.Name = MakeAbsolute(entry.Path);
                        info.Revision = entry.Oid.Sha;
                        info.Message = commit.Message;
                        info.Locker = commit.Author.Name;
                        info.TimeStamp = commit.Author.When.LocalDateTime;
                        info.Success = true;
                        info.Status = GetStatusType(entry.Status);

                        items.Add(info);
                    }
                }
            }

            return items;
        }

        public void UpdateFolder(string folder, string revision)
        {
        }

        public void ValidateWorkingDirectory(IProviderSetting settings)
        {
        }

        #endregion

        /// <summary>
        /// A root commit has no parent, so oldTree is null and every file in it comes back as
        /// Added.
        /// </summary>
        private Patch GetPatch(Repository repo, Commit commit)
        {
            var newTree = commit.Tree;
            var oldTree =
                commit.Parents.Count() > 0
                    ? commit.Parents.First().Tree
                    : null;

            // Argument order is (old, new): the parent tree first, the commit tree second, so
            // ChangeKind reads relative to the parent, the first one of a merge.
            return repo.Diff.Compare<Patch>(oldTree, newTree);
        }

        /// <summary>
        /// Maps a diff change kind onto the provider's status. Renames and type changes count as
        /// modifications and copies as additions. Ignored and Untracked give ItemIsLocked,
        /// Conflicted gives ItemDoesNotExistInRepository, and Unreadable or any unlisted kind gives
        /// ItemIsCheckedOutExclusive.
        /// </summary>
        private static StatusType GetStatusType(ChangeKind status)
        {
            switch (status)
            {
                case ChangeKind.Unmodified:
                    return StatusType.ItemIsLocal;
                case ChangeKind.Added:
                    return StatusType.ItemIsAdded;
                case ChangeKind.Deleted:
                    return StatusType.ItemIsDeleted;
                case ChangeKind.Modified:
                    return StatusType.ItemIsModified;
                case ChangeKind.Renamed:
                    return StatusType.ItemIsModified;
                case ChangeKind.Copied:
                    return StatusType.ItemIsAdded;
                case ChangeKind.Ignored:
                    return StatusType.ItemIsLocked;
                case ChangeKind.Untracked:
                    return StatusType.ItemIsLocked;
                case ChangeKind.TypeChanged:
                    return StatusType.ItemIsModified;
                case ChangeKind.Unreadable:
                    return StatusType.ItemIsCheckedOutExclusive;
                case ChangeKind.Conflicted:
                    return StatusType.ItemDoesNotExistInRepository;
                default:
                    return StatusType.ItemIsCheckedOutExclusive;
            }
        }

        /// <summary>
        /// Builds the per-file record that Add returns, with Revision left unset.
        /// </summary>
        private static RevisionInfo Info(string folder, string filename, bool success, string message)
        {
            return new RevisionInfo()
            {
                Success = success,
                Message = message,
                Folder = folder,
                Name = filename
            };
        }

        /// <summary>
        /// Drops everything up to and including the root folder and the one separator after it, so
        /// the path must lie under the root folder. Example: with RootFolder C:\Work\Repo,
        /// C:\Work\Repo\sql\a.sql gives index 0, plus length 12, plus 1, so the substring starting
        /// at 13 is sql\a.sql.
        /// </summary>
        private string MakeRelative(string filePath)
        {
            int index = filePath.IndexOf(activeSetting.RootFolder);

            return filePath.Substring(index + activeSetting.RootFolder.Length + 1);
        }

        /// <summary>
        /// Joins the root folder with a repository-relative path taken from a diff, which uses
        /// forward slashes.
        /// </summary>
        private string MakeAbsolute(string filePath)
        {
            return Path.Combine(activeSetting.RootFolder, filePath);
        }

        /// <summary>
        /// A root folder that is not a valid repository raises VersionControlException. A null root
        /// folder skips the check and leaves repoPath as it was. The name and email change only
        /// when CustomSettings is a GitProperties, so otherwise the previous identity stays.
        /// </summary>
        private void InitializeRepositoryInternal(IProviderSetting settings, bool throwError)
        {
            if (settings.RootFolder != null)
            {
                // For a valid repository, Init reinitializes it in place and returns its path,
                // which becomes repoPath.
                if (Repository.IsValid(settings.RootFolder))
                {
                    repoPath = Repository.Init(settings.RootFolder);
                }

                else
                {
                    throw new VersionControlException("GIT repository was not found. Change working folder.");
                }
            }

            var extraProperties = settings.CustomSettings as GitProperties;

            if (extraProperties != null)
            {
                fullName = extraProperties.FullName;
                emailAddress = extraProperties.EmailAddress;
            }
        }

        private void CheckMergeResult(MergeResult mergeResult)
        {
            switch (mergeResult.Status)
            {
                case MergeStatus.Conflicts:
                    break;

                case MergeStatus.FastForward:
                    break;

                case MergeStatus.NonFastForward:
                    break;

                case MergeStatus.UpToDate:
                    break;
            }
        }
    }
}
