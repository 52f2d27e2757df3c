/*
 * Describes a file search: a pattern string, a base directory, whether to recurse, and an optional
 * exclusion list. The main constructor makes the directory end with the separator and checks that
 * it exists. It then strips one leading backslash unless the path is only the root. The
 * one-argument constructor only does the stripping, and the DirectoryName setter rejects any value
 * that starts with a backslash.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;

using MobiBackupCE.Engine.Core;

using MobiBackupCE.Engine;

#endregion Using Directives

namespace TORTAZO.Elements
{
    /// <summary>
    /// Defines pattern and BaseDirectory to search.
    /// Example:
    /// 
    /// if(PATTERN.DirectoryName.LastIndexOf(Path.DirectorySeparatorChar) == PATTERN.DirectoryName.Length)
    /// {
    ///     PATTERN.DirectoryName += Path.DirectorySeparatorChar;
    /// }
    /// 
    /// patternArray[0] = new PATTERN(Argument, PATTERN.DirectoryName, false);
    /// </summary>
    public class PATTERN
    {
        // Example: *.csv;*.txt
        private string _Pattern;
        // Example: E:\\TestDirectory\\Write 
        private string _Directory;

        private bool   _Recursive;

        /// <summary>
        /// Null until assigned.
        /// </summary>
        private List<string> _Exclusions = null;

        public PATTERN(string pattern, string BaseDirectory, bool recursive)
        {
            _Pattern = pattern;

            // An empty BaseDirectory skips the separator step and goes straight to the existence
            // check.
            if (BaseDirectory.Length > 0)
            {
                if (!BaseDirectory[BaseDirectory.Length - 1].Equals(Path.DirectorySeparatorChar))
                {
                    BaseDirectory += Path.DirectorySeparatorChar;
                }
            }
            
            // Existence is checked on the normalised path before the leading backslash is removed.
            // A rooted path like \Temp\ is therefore tested as given but stored as Temp\.
            DirectoryInfo dir = new DirectoryInfo(BaseDirectory);

            if (!dir.Exists)
            {
                throw new Exception(BaseDirectory + " does not exists.");
            }

            // The bare root "\" is kept unchanged, since stripping it would leave an empty string.
            if (BaseDirectory.StartsWith("\\") && !BaseDirectory.Equals("\\"))
            { // Jump over "\"
                _Directory = BaseDirectory.Substring(1);
            }
            else // = "\"
            {
                _Directory = BaseDirectory;
            }
            
            _Recursive = recursive;
        } 

        /// <summary>
        /// Same as new. Needs internal compatibility for V0.60.0.
        /// new PATTERN(Path...)
        /// </summary>
        /// <param name="BaseDirectory"></param>
        public PATTERN(string BaseDirectory)
        {
            // No trailing separator, no existence check and no recursion flag here; _Pattern stays
            // null and _Recursive false.
            if (BaseDirectory.StartsWith("\\") && !BaseDirectory.Equals("\\"))
            { // Jump over "\"
                _Directory = BaseDirectory.Substring(1);
            }
            else // = "\"
            {
                _Directory = BaseDirectory;
            }
        }

        #region Accessors

        public string StrPattern
        {
            get { return _Pattern; }
            set { _Pattern = value; }
        }

        public string DirectoryName
        {
            get { return _Directory; }
            set
            {
                // Only this setter rejects a leading backslash; the constructors strip it instead.
                if (value.StartsWith("\\"))
                {
                    throw new Exception("Waring, directory name could not start with \\ See BugFix_Relative 0.71.3.");
                }
                _Directory = value;
            }
        }

        public bool Recursive
        {
            get { return _Recursive; }
            set { _Recursive = value; }
        }

        public List<string> Exclusions
        {
            get { return _Exclusions; }
            set { _Exclusions = value; }
        }

        #endregion

    }
}
