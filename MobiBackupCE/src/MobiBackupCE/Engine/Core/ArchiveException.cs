/*
 * Wraps a causing exception together with a descriptive message.
 */
using System;

namespace MobiBackupCE.Engine.Core
{
    public class ArchiveException : Exception
    {
        /// <summary>
        /// Only constructor, so both message and cause are always supplied.
        /// </summary>
        public ArchiveException(string message, Exception inner) : base(message, inner) { }
    }
}
