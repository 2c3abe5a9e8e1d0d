using System;

namespace DeviceFirmwareUpdaterPC.Device
{
    //--------------------------------------------
    /// <summary>
    /// Thrown when a packet contains a format error
    /// </summary>
    public class PacketFormatException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">Error message</param>
        public PacketFormatException(String message)
            : base(message)
        {
        }
    }

    //--------------------------------------------
    /// <summary>
    /// Exception class for firmware command errors
    /// </summary>
    public class FirmwareCommandException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">Error message</param>
        public FirmwareCommandException(String message)
            : base(message)
        {
        }
    }

    //--------------------------------------------
    /// <summary>
    /// Exception class for firmware timeout errors
    /// </summary>
    public class FirmwareTimeoutException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">Error message</param>
        public FirmwareTimeoutException(String message)
            : base(message)
        {
        }
    }

    //--------------------------------------------
    /// <summary>
    /// Exception class for protocol errors
    /// </summary>
    public class ProtocolException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">Error message</param>
        public ProtocolException(String message)
            : base(message)
        {
        }
    }
}
