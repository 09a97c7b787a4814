/*
 * Holds the full name and email address a user gives for Git commits. Both fields start as empty
 * strings. Clone makes a copy whose fields can change without affecting the original, and Equals
 * and GetHashCode both compare by the two field values.
 */
using System;

namespace Quest.VersionControl.GIT
{
    [Serializable]
    public class GitProperties : ICloneable
    {
        private string fullName = string.Empty;
        private string emailAddress = string.Empty;

        public string FullName
        {
            get { return fullName; }
            set { fullName = value; }
        }

        public string EmailAddress
        {
            get { return emailAddress; }
            set { emailAddress = value; }
        }

        #region ICloneable Members

        public object Clone()
        {
            var props = new GitProperties();
            props.fullName = fullName;
            props.emailAddress = emailAddress;
            return props;
        }

        #endregion

        /// <summary>
        /// Compares both strings exactly and case-sensitively. Null or another type gives false,
        /// while a subclass instance holding the same values compares equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            GitProperties props = obj as GitProperties;
            return (props != null &&
                    props.fullName == fullName &&
                    props.emailAddress == emailAddress);
        }

        public override int GetHashCode()
        {
            // By value on both fields, as Equals is.
            return (fullName + "\n" + emailAddress).GetHashCode();
        }
    }
}
