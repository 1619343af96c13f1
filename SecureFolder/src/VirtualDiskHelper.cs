using System;

namespace SecureFolder
{
    /// <summary>
    /// Used to return progress updates while a virtual disk operation is in progress.
    /// </summary>
    public struct VirtualDiskOperationProgress
    {
        /// <summary>
        ///     Provides the ability to return progress updates in the form of a pretty <see cref="int" />.
        /// </summary>
        public VirtualDiskOperationProgress(int progressPercentage, bool isDone) : this()
        {
            // The this() call zeroes both backing fields first, which lets a struct constructor
            // call these setters.
            ProgressPercentage = progressPercentage;
            IsDone = isDone;
        }

        /// <summary>
        /// Private setters fix both values at construction; default(VirtualDiskOperationProgress)
        /// reads as 0 percent, not done.
        /// </summary>
        public int ProgressPercentage { get; private set; }
        public bool IsDone { get; private set; }
    }

    /// <summary>
    ///     A collection of different options which can be used when you attach a virtual disk.
    /// </summary>
    /// <remarks>These options can be combined together using the | (bitwise OR) operator.</remarks>
    [Flags]
    public enum VirtualDiskAttachOptions
    {
        /// <summary>
        /// Zero means no options; HasFlag(None) is true for every value.
        /// </summary>
        None = 0,

        /// <summary>
        ///     Specify that the virtual disk should be attached in read-only mode.
        /// </summary>
        ReadOnly = 1,

        /// <summary>
        ///     Specify that the virtual disk should be attached and not automatically assign a drive letter.
        /// </summary>
        NoDriveLetter = 2,

        /// <summary>
        /// Each member is a distinct power of two, so ReadOnly | NoDriveLetter is 3.
        /// </summary>
        PermanentLifetime = 4,

        NoLocalHost = 8
    }

    /// <summary>
    ///     A collection of different options which can be used when you create a virtual disk.
    /// </summary>
    /// <remarks>These options can be combined together using the | (bitwise OR) operator.</remarks>
    [Flags]
    public enum VirtualDiskCreateOptions
    {
        None = 0,

        /// <summary>
        ///     Specify that the maximum disk size specified should be allocated all at once.
        /// </summary>
        FullPhysicalAllocation = 1
    }
}
