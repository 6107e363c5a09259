/*
 * Carries the details of an update stopped by a locked file: the file's path, what holds it, and
 * whether a rollback took place, alongside the message and inner exception.
 */
namespace MihomoLauncher.Services
{
    using System;

    public sealed class UpdateBlockedException : Exception
    {
        public string LockedFile { get; }
        public string Holder { get; }
        public bool RolledBack { get; }

        public UpdateBlockedException(string message, string lockedFile, string holder,
            bool rolledBack, Exception inner)
            : base(message, inner)
        {
            this.LockedFile = lockedFile;
            // Holder is never null; a missing holder becomes an empty string.
            this.Holder = holder ?? "";
            this.RolledBack = rolledBack;
        }
    }
}
