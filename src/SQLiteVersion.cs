using System;

namespace SQLite
{
    /// <summary>
    /// VersionString is the published component version; Version is parsed from it, so the string
    /// must stay in a form System.Version accepts.
    /// </summary>
    public static class SQLiteVersion
    {
        /// <summary>
        /// This constant holds the public version of SQLite.
        /// </summary>
        public const string VersionString = "1.0.1";

        /// <summary>
        /// This constant holds the version of SQLite used internally.
        /// </summary>
        public const string DllVersionString = "1.0.0";

        /// <summary>
        /// This field holds the public version of SQLite.
        /// </summary>
        public static readonly Version Version = new Version(VersionString);
    }
}
