/*
 * Parameterless exception type that carries no message or data of its own.
 */
#region Using Directives

using System;

#endregion Using Directives

namespace MobiBackupCE.Engine.Core
{
    public class AbortException : Exception
    {
        public AbortException()
        {
        }


    }
}
