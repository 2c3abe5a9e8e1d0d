namespace DeviceFirmwareUpdaterPC.Utilities
{
	/// <summary>
	/// Defines the different UploadStates.
	/// </summary>
    public enum UploadState
    {    
        /// <summary>
        /// Idle is the zero value and so the default state.
        /// </summary>
        Idle,
        WaitAutoReset,
        Programming,
        SetUserMode,
        Reset,
        Reprogramming,
        Terminate,
    }

    /// <summary>
    /// Defines the result for the Upload
    /// </summary>
    public enum UploadResult
    {
        /// <summary>
        /// None is the zero value, the result before any upload ends.
        /// </summary>
        None, // Initial
        Passed,
        Failed,
        Cancelled,
        Terminated,
        Timeout,
        UnsupportedBootstrap, // Incompatible Bootstrap
    }
	
	public enum UploadResultCode
	{
		None,
		IncompatibleType,
		IncompatibleBootstrapVersion,
	}

	/// <summary>
	/// Defines the state of the checksum for 
	/// incoming message.
	/// </summary>
    public enum ChecksumState
    {
        /// <summary>
        /// Enabled is the zero value, so a fresh state means checksums are on. Protocol switches it
        /// to Disabled on an empty reply before programming starts.
        /// </summary>
        Enabled,
        Disabled,
        Unknown,
    }
}
