using System;

namespace SolreZo.BACnet.BACnetObjectLibrary
{
    /// <summary>
    /// Exception thrown by the BACnet object library
    /// </summary>
    [Serializable]
    public class BACnetObjectLibraryException : Exception
    {
        public BACnetObjectLibraryException(string message)
            : base(message)
        {
        }

        public BACnetObjectLibraryException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The invoke id is already in use by a pending invoke
    /// </summary>
    [Serializable]
    public class DuplicateInvokeIdException : BACnetObjectLibraryException
    {
        public DuplicateInvokeIdException(IntPtr invokeId)
            : base($"Duplicate Invoke-Id {invokeId}.")
        {
        }
    }
}
