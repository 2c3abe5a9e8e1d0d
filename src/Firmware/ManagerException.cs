using System;

namespace DeviceFirmwareUpdaterPC.Firmware
{
    /// <summary>
    /// Manager Exception handler class. Defines an exception to be thrown upward to the calling
    /// object in bounds.
    /// </summary>
    public class ManagerException : Exception
    {
        #region Attributes

        /// <summary>
        /// Return an error message
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                // The message is always "ManagerException"; the actual cause is in InnerException.
                return (this.Message);
            }
        }

        #endregion

        #region Constructor and Destructor

        /// <summary>
        /// Constructor to wrap existing exception object
        /// </summary>
        /// <param name="e">Exception to wrap</param>
        public ManagerException(Exception e)
            : base("ManagerException", e)
        {
        }

        #endregion
    }
}
