// Stand-in for the IDE's version-control SDK (Quest.VersionControl.Common), which can't be had
// here: the types and members that the Git provider and its host call, and no more.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace Quest.VersionControl.Common
{
    public interface IVersionControlProvider
    {
        IProviderSetting ActiveSetting { get; }
        bool HasProperties { get; }
        bool HasSubtypes { get; }
        bool WorkingFolderIsMirror { get; }
        List<IRevisionInfo> Add(string folder, List<string> files, IActionOptions options);
        void ClearCache(string folder, List<string> files);
        string CombineFolderPaths(string root, string append, IProviderSetting providerSetting);
        void Commit(string folder, List<string> files);
        IActionOptions CommitPrompt(string caption, ICollection<ICommitItemInfo> items);
        bool FileExists(string vcfile);
        string FixFilename(string file, IProviderSetting settings);
        bool FolderExists(string folder);
        List<string> GetDefaultServerList(IProviderSetting settings);
        XmlDocument GetDisplayData();
        string GetFolder(IProviderSetting setting, string workingDirectory);
        List<string> GetFolderList(string folder);
        IList<IRevisionInfo> GetFolderStatus(string folder, bool recursive);
        List<IRevisionInfo> GetHistory(string folder, List<string> files, int count);
        IActionOptions GetLatestPrompt(string caption, ICollection<ICommitItemInfo> items);
        IRevisionInfo GetRevision(string folder, string filename, string outFilename, IRevisionInfo revision);
        IList<IRevisionInfo> GetRevisionItems(string pathDir, string revision);
        List<string> GetSubtypeIds(bool allowInternet);
        string GetWorkingFolder(string folder, IProviderSetting settings);
        void InitializeRepository(IProviderSetting settings);
        void Login(IProviderSetting settings);
        void Logoff();
        void Pull();
        void Push();
        void SetupProperties(Form parentForm, IProviderSetting settings, bool forceDialog,
                             bool readOnlyCriticalProperties);
        List<IRevisionInfo> SubmitChanges(string folder, List<string> addedFiles, List<string> modifiedFiles,
                                          List<string> deletedFiles, IActionOptions options);
        void UpdateFolder(string folder, string revision);
        void ValidateWorkingDirectory(IProviderSetting settings);
    }

    public interface IProviderSetting
    {
        string RootFolder { get; }
        string Username { get; }
        /// <summary>Stored encrypted with Util.Encrypt.</summary>
        string Password { get; }
        object CustomSettings { get; set; }
    }

    public class ProviderSetting : IProviderSetting
    {
        public string RootFolder { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public object CustomSettings { get; set; }
    }

    public enum StatusType
    {
        ItemIsLocal,
        ItemIsAdded,
        ItemIsDeleted,
        ItemIsModified,
        ItemIsLocked,
        ItemIsCheckedOutExclusive,
        ItemDoesNotExistInRepository
    }

    public interface IRevisionInfo
    {
        string Name { get; }
        string Revision { get; }
        string Message { get; }
        string Locker { get; }
        DateTime TimeStamp { get; }
        StatusType Status { get; }
        bool Success { get; }
        string Folder { get; }
    }

    public class RevisionInfo : IRevisionInfo
    {
        public string Name { get; set; }
        public string Revision { get; set; }
        public string Message { get; set; }
        public string Locker { get; set; }
        public DateTime TimeStamp { get; set; }
        public StatusType Status { get; set; }
        public bool Success { get; set; }
        public string Folder { get; set; }
    }

    public interface IActionOptions
    {
        string Comment { get; }
    }

    public class ActionOptions : IActionOptions
    {
        public string Comment { get; set; }
    }

    public interface ICommitItemInfo
    {
        string Name { get; }
    }

    public class CommitItemInfo : ICommitItemInfo
    {
        public string Name { get; set; }
    }

    public class VersionControlException : Exception
    {
        public VersionControlException(string message) : base(message)
        {
        }
    }

    public static class Util
    {
        /// <summary>The host looks the text up for its language; here it is only formatted.</summary>
        public static string GetString(Type owner, string text, params object[] args)
        {
            return string.Format(text, args);
        }

        public static string Encrypt(string text)
        {
            return string.IsNullOrEmpty(text) ? text : Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
        }

        public static string Decrypt(string text)
        {
            return string.IsNullOrEmpty(text) ? text : Encoding.UTF8.GetString(
                ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser));
        }
    }
}
