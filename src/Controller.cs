/*
 * Runs one firmware upload for the port chosen on a monitor page. It checks the device when
 * needed, prepares the firmware file, creates the matching port object and starts the worker
 * threads, passing the port's status, error, progress and completion on through its own events.
 * StartUpdate is the entry point. For GOES devices, unless the page sets IgnoreG5Version, it first
 * reads the serial number and firmware through a temporary port, logs them to a history file and
 * requires the same major version before calling RunUpdate. RunUpdate converts the firmware,
 * resets the per-port progress record in ManagerProperties, picks the port class and hands off to
 * WorkerThread.GoWorkerThreads.
 */
using System;
using System.IO;
using System.Threading;
using DeviceFirmwareUpdaterPC.Device;
using DeviceFirmwareUpdaterPC.Device.Physical;
using DeviceFirmwareUpdaterPC.Firmware;
using DeviceFirmwareUpdaterPC.Utilities;

namespace DeviceFirmwareUpdaterPC
{
    //
    // Model-specific controller for any device upload
    //
    internal class Controller
    {
        /// <summary>
        /// Static, so it is shared by every Controller instance; in this class only GetPort takes
        /// it.
        /// </summary>
        private static readonly object s_lockObj = new object();

        /* PROPERTIES */
        private readonly ManagerProperties _managerProperties;
        private readonly MonitorPage _monitorPage;
        /// <summary>
        /// Read once from the context's decimal Port. It is the key for the ManagerProperties
        /// lookup and for every port object this controller creates.
        /// </summary>
        private readonly int _portNum;
        /// <summary>
        /// Stays null until RunUpdate creates the device port, and remains null for
        /// DeviceType.Ubicom and on any early return.
        /// </summary>
        private Port _port;

        public event MessageHandler ErrorAdded;
        public event MessageHandler StatusUpdated;
        public event ProgressHandler ProgressChanged;
        public event RefreshHandler ProgressRefreshed;
        public event FinishedHandler UploadFinished;

        public delegate void MessageHandler(string message);
        public delegate void ProgressHandler(int progress);
        public delegate void RefreshHandler(ProgControlRecord record);
        public delegate void FinishedHandler();

        /// <summary>
        /// Control class that abstracts the backend file and device interaction from the front end
        /// </summary>
        /// <param name="monitorPage"></param>
        public Controller(MonitorPage monitorPage)
        {
            _monitorPage = monitorPage;
            _portNum = (int)_monitorPage.UploadData.TheContext.Port;
            // The properties are looked up by port number. The controller subscribes to their
            // errors at once, so errors raised while the file is converted reach ErrorAdded;
            // FinishUpload removes this subscription.
            _managerProperties = Manager.Instance.GetProperties(_portNum);
            _managerProperties.ErrorAdded += AddError;
        }

        private void AddError(string error)
        {
            // The null-conditional call does nothing when no handler is attached.
            ErrorAdded?.Invoke(error);
        }

        private void RefreshProgress(ProgControlRecord record)
        {
            ProgressRefreshed?.Invoke(record);
        }

        private void FinishUpload()
        {
            // Subscribers are told first. Then every handler this controller attached to the port
            // and to the manager properties is removed, so this controller receives no more events
            // from either.
            UploadFinished?.Invoke();
            _port.OnRefreshProgress -= RefreshProgress;
            _port.OnFileUploadComplete -= FinishUpload;
            _port.OnSetStatus -= UpdateStatus;
            _port.OnAddError -= AddError;
            _managerProperties.ErrorAdded -= AddError;
        }

        private void ChangeProgress(int progress)
        {
            ProgressChanged?.Invoke(progress);
        }

        //
        // Private Utility Functions
        //

        private void ConvertAndOpenBinaryFileStream()
        {
            try
            {
                // The result starts as Failed and becomes Passed only after the file both opens
                // and validates; RunUpdate reads it to decide whether to continue.
                _managerProperties.UploadResult = UploadResult.Failed;
                if (_managerProperties.ConvertAndOpenBinaryFileStream())
                {
                    if (_managerProperties.IsValidBinaryFile())
                    {
                        UpdateStatus("Firmware file ready to send");
                        _managerProperties.UploadResult = UploadResult.Passed;
                    }
                    else
                    {
                        AddError(string.Format("Unable to start uploading {0} to {1}",
                            _monitorPage.UploadData.TheContext.Model, _managerProperties.ToFirmwareVersion));
                        AddError(string.Format("File is not valid for the selected device!  Filename: {0}",
                            _monitorPage.UploadData.TheContext.HexFilenameAndPath));
                        // A file that opened but failed validation has its stream closed here; the
                        // unopened case below has nothing to close.
                        _managerProperties.CloseBinaryFileStream();
                    }
                }
                else
                {
                    AddError(string.Format("Unable to start uploading {0} to {1}",
                        _monitorPage.UploadData.TheContext.Model, _managerProperties.ToFirmwareVersion));
                    AddError(string.Format("Failed to open the selected file. Filename: {0}",
                        _monitorPage.UploadData.TheContext.HexFilenameAndPath));
                }
            }
            catch (ThreadAbortException)
            {
                // An aborted thread is recorded as Cancelled, not Failed. As ThreadAbortException
                // always does, the abort is raised again when this catch block ends.
                _managerProperties.UploadResult = UploadResult.Cancelled;
            }
            catch (ManagerException)
            {
                AddError(string.Format("Unable to start uploading {0} to {1}",
                    _monitorPage.UploadData.TheContext.Model, _managerProperties.ToFirmwareVersion));
                AddError(string.Format("Failed to open the selected file. Filename: {0}",
                    _monitorPage.UploadData.TheContext.HexFilenameAndPath));
                _managerProperties.CloseBinaryFileStream();
            }
        }
        //
        // Public Member Functions
        //

        private bool DeviceTypeCheck()
        {
            bool success = false;

            // G5 and every other model follow the same steps with a different port class. A
            // temporary port is opened with firmware update off, and handlers are attached so its
            // messages appear. The serial number and firmware are read and stored as the "from"
            // version, then logged; finally the handlers are detached and the port stopped.
            if(_monitorPage.UploadData.TheContext.Model == ModelType.G5)
            {
                var temp = new G5Port(_portNum, updateFirmware: false);
                temp.OnRefreshProgress += RefreshProgress;
                temp.OnFileUploadComplete += FinishUpload;
                temp.OnSetStatus += UpdateStatus;
                temp.OnAddError += AddError;

                // serialNumber and firmware are out values, assigned even when the read fails.
                // Whether to log them is decided separately from the result, only by both strings
                // being non-empty.
                if(temp.GetDeviceInformation(out var serialNumber, out var firmware))
                {
                    _managerProperties.SerialNumber = serialNumber;
                    _managerProperties.FromFirmwareVersion = firmware;
                    success = true;
                }
                else
                {
                    AddError(string.Format("Error: Device not detected on COM{0}",
                        _monitorPage.UploadData.TheContext.Port));
                    success = false;
                }

                if (!string.IsNullOrEmpty(serialNumber) && !string.IsNullOrEmpty(firmware))
                {
                    AppendToSerialFirmwareFile(serialNumber, firmware);
                }
                temp.OnRefreshProgress -= RefreshProgress;
                temp.OnFileUploadComplete -= FinishUpload;
                temp.OnSetStatus -= UpdateStatus;
                temp.OnAddError -= AddError;
                temp.Stop();
                return success;
            }

                // Every model other than G5 is probed through G6Port.
                var tempPort = new G6Port(_portNum, updateFirmware: false);
            tempPort.OnRefreshProgress += RefreshProgress;
            tempPort.OnFileUploadComplete += FinishUpload;
            tempPort.OnSetStatus += UpdateStatus;
            tempPort.OnAddError += AddError;

            if(tempPort.GetDeviceInformation(out var serialNumber2, out var firmware2))
            {
                _managerProperties.SerialNumber = serialNumber2;
                _managerProperties.FromFirmwareVersion = firmware2;
                success = true;
            }
            else
            {
                AddError(string.Format("Error: Device not detected on COM{0}", 
                     _monitorPage.UploadData.TheContext.Port));
                success = false;
            }

            if (!string.IsNullOrEmpty(serialNumber2) && !string.IsNullOrEmpty(firmware2))
            {
                AppendToSerialFirmwareFile(serialNumber2, firmware2);
            }
            tempPort.OnRefreshProgress -= RefreshProgress;
            tempPort.OnFileUploadComplete -= FinishUpload;
            tempPort.OnSetStatus -= UpdateStatus;
            tempPort.OnAddError -= AddError;
            tempPort.Stop();
            
            return success;
        }

        private bool GoesVersionCheck()
        {
            if(_monitorPage.UploadData.TheContext.Device == DeviceType.GOES)
             {
                // Both versions are parsed with MiscUtils.GetVersion; if either parse returns
                // null, the check stops with that version's own message.
                Version currentGOESFirmwareVersion = MiscUtils.GetVersion(_managerProperties.FromFirmwareVersion);
                if(currentGOESFirmwareVersion == null)
                {
                    AddError("Current GOES firmware version is invalid");
                    return false;
                }


                Version uploadGOESFirmwareVersion = MiscUtils.GetVersion(_managerProperties.ToFirmwareVersion);
                if(uploadGOESFirmwareVersion == null)
                {
                    AddError("Firmware file is not a valid version");
                    return false;
                }

                // check here if the we are loading the GOES to different major version and return an error...
                if (currentGOESFirmwareVersion.Major != uploadGOESFirmwareVersion.Major)
                {
                    // Only the major part is compared. For example, 3.1 to 3.9 or 3.9 to 3.1
                    // passes, so downgrades within a major version are allowed, while 3.9 to 4.0
                    // is refused.
                    AddError("Cannot update GOES device from one major version to another. " +
                        "(Version: " + currentGOESFirmwareVersion + " to version: " + uploadGOESFirmwareVersion + ")");
                    return false;
                }

            }
            else
            {
                // Non-GOES devices fail this check; StartUpdate calls it only for GOES.
                return false;
            }
            // On success the firmware stream is closed; RunUpdate opens it again through
            // ConvertAndOpenBinaryFileStream.
            _managerProperties.CloseBinaryFileStream();
            return true;
        }

        public Port GetPort()
        {
            lock (s_lockObj)
            {
                // Returns null until RunUpdate has created a port.
                return _port;
            }
        }
        /// <summary>
        /// The function called by the background worker
        /// to do all of the work associated with an upload
        /// </summary>
        private void RunUpdate()
        {
            //Convert the hex file to hte right format
            ConvertAndOpenBinaryFileStream();
            // A failed conversion is reported and ends the upload before any port is opened.
            if (_managerProperties.UploadResult != UploadResult.Passed)
            {
                // The context's Message and Notes are reported as well, and FileUploadComplete is
                // called on the page even though nothing was sent.
                AddError("Failed To Convert Hex File");
                AddError(_monitorPage.UploadData.TheContext.Message);
                AddError(_monitorPage.UploadData.TheContext.Notes);
                _monitorPage.FileUploadComplete();
                return;
            }

            try
            {
                // Progress is reset before each run. The segment counters are also cleared for SDI
                // only; for other device types they are left as they are.
                _managerProperties.ProgControl.SentProgDataSize = 0;
                ChangeProgress(0);
                if (_managerProperties.SelectedDeviceType == DeviceType.SDI)
                {
                    _managerProperties.ProgControl.TotalSegmentNbr = 0;
                    _managerProperties.ProgControl.CurSegmentNbr = 0;
                    _managerProperties.ProgControl.CurSegmentReadSize = 0;
                    _managerProperties.ProgControl.MaxProgDataSize = 0;
                    _managerProperties.ProgControl.TotalReadSize = 0;
                }
                // Set from Passed back to None, so the upload begins with no result recorded.
                _managerProperties.UploadResult = UploadResult.None;
                _managerProperties.ProgControl.IsReprogramming = false;
                _managerProperties.HasProgrammingStarted = false;

                //Check to make sure the correct device was selected
                //Ubicom isn't cross compatible with the other boards, therefore it is created seperatly
                if (_monitorPage.UploadData.TheContext.Device != DeviceType.Ubicom)
                {
                    _monitorPage.InitializeProgress();
                    _managerProperties.LoadProgramControl();
                    UpdateStatus(Environment.NewLine);
                    UpdateStatus(Constants.STARTNG_UPLOAD_MSG);
                    UpdateStatus("Device: " + _monitorPage.UploadData.TheContext.Device);
                    UpdateStatus("Port: " + _monitorPage.UploadData.TheContext.Port);
                    UpdateStatus(Environment.NewLine);
                    Thread.Sleep(200);

                    switch (_monitorPage.UploadData.TheContext.Device)
                    {
                        // Each supported device sets the checksum to Enabled and gets its own port
                        // class: AirTalk uses RVT2Port, GOES uses G6Port for G6 and G5Port
                        // otherwise, and SDI uses SDIPort. The GOES ports are built with true,
                        // unlike the probe in DeviceTypeCheck, which passes updateFirmware: false.
                        case DeviceType.AirTalk:
                            _managerProperties.Checksum = ChecksumState.Enabled;
                            _port = new RVT2Port(_portNum);
                            break;
                        case DeviceType.GOES:
                            _managerProperties.Checksum = ChecksumState.Enabled;
                            if (_monitorPage.UploadData.TheContext.Model == ModelType.G6)
                            {
                                _port = new G6Port(_portNum, true);
                            }
                            else
                            {
                                _port = new G5Port(_portNum, true);
                            }
                            break;
                        case DeviceType.SDI:
                            _managerProperties.Checksum = ChecksumState.Enabled;
                            _port = new SDIPort(_portNum);
                            break;
                        // Any other device type ends here with a status message, so _port stays
                        // null and no worker threads are started.
                        default:
                            UpdateStatus("Device " + _monitorPage.UploadData.TheContext.Device + " cannot be programmed at this time");
                            _monitorPage.FileUploadComplete();
                            return;
                    }

                    // These four handlers are attached only once a port exists, and FinishUpload
                    // detaches the same four.
                    _port.OnRefreshProgress += RefreshProgress;
                    _port.OnFileUploadComplete += FinishUpload;
                    _port.OnSetStatus += UpdateStatus;
                    _port.OnAddError += AddError;
                }
                else
                {
                    // For DeviceType.Ubicom no port object is created here and no port handlers
                    // are attached.
                    _monitorPage.InitializeProgressUbicom();
                    UpdateStatus(Constants.STARTNG_UPLOAD_MSG);
                    UpdateStatus("Device: " + _monitorPage.UploadData.TheContext.Device);
                    UpdateStatus("Port: " + _monitorPage.UploadData.TheContext.Port);
                    UpdateStatus("Starting communications with Ubicom");
                }

                UpdateStatus("Upload in progress, please wait...");
                WorkerThread.GoWorkerThreads();
            }
            catch (Exception e)
            {
                // Any exception during setup is reported with its full type name and text, marks
                // the upload Failed and ends it on the page.
                AddError("Exception : " + e.GetType().FullName + " " + e);
                _managerProperties.UploadResult = UploadResult.Failed;
                _monitorPage.FileUploadComplete();
            }
        }

        public void StartUpdate()
        {
            // The compatibility check runs only for GOES devices and only when IgnoreG5Version is
            // false; every other case goes straight to RunUpdate.
            if(!_monitorPage.UploadData.IgnoreG5Version && (_monitorPage.UploadData.TheContext.Device == DeviceType.GOES))
            {
                UpdateStatus("Checking GOES Version and Type for Compatibility...");

                // Connect and check the version here to make sure we start creating the right ProgControlrecord...
                bool isDeviceDetected;
                try
                {
                    isDeviceDetected = DeviceTypeCheck();
                }
                catch (ArgumentException e)
                {
                    // The port's constructor refuses a port that has gone since the list was
                    // filled, e.g. an unplugged adapter.
                    AddError(e.Message);
                    isDeviceDetected = false;
                }
                // If the device is not detected or the version check fails, an error is reported
                // and RunUpdate is never called, so nothing is sent to the device.
                if (isDeviceDetected)
                {
                    UpdateStatus("Device type check complete");

                    if (GoesVersionCheck())
                    {
                        UpdateStatus("Version check complete");
                        UpdateStatus(Environment.NewLine);
                        RunUpdate();
                    }
                    else
                    {
                        AddError("GOES version check failed");
                    }
                }
                else
                {
                    AddError("Device type check failed. Unable to update this GOES transmitter.");
                }
            }
            else
            {
                RunUpdate();
            }
        }
        private void UpdateStatus(string status)
        {
            StatusUpdated?.Invoke(status);
        }

        private void AppendToSerialFirmwareFile(string serialNumber, string firmwareVersion)
        {
            // The history file sits in the process's current working directory, so where it ends
            // up depends on how the program was started. Each line is "timestamp,serial,firmware",
            // with DateTime.Now written in the current culture's format.
            string currentDirectory = Directory.GetCurrentDirectory();
            string fileName = currentDirectory + "\\" + Constants.SERIAL_FIRMWARE_FILENAME;

            try
            {
                // Check to see if the file exists
                if (File.Exists(fileName))
                {
                    // File.AppendText also creates a missing file, so both branches end with the
                    // same single-line write.
                    using (StreamWriter sw = File.AppendText(fileName))
                    {
                        sw.WriteLine(DateTime.Now + "," + serialNumber + "," + firmwareVersion);
                    }
                }
                else
                {
                    using (StreamWriter sw = File.CreateText(fileName))
                    {
                        sw.WriteLine(DateTime.Now + "," + serialNumber + "," + firmwareVersion);
                    }
                }
            }
            catch (Exception)
            {
                // A failed write is only reported; it does not change the result of the device
                // check.
                AddError("Unable to write firmware version to file");
            }
        }

        public static string GetFirmwareForSerialFromFile(string serialNumber)
        {
            string currentDirectory = Directory.GetCurrentDirectory();
            string fileName = currentDirectory + "\\" + Constants.SERIAL_FIRMWARE_FILENAME;

            try
            {
                string[] lines = File.ReadAllLines(fileName);
                // Lines are reversed so the newest entry for a serial wins, because
                // AppendToSerialFirmwareFile adds entries at the end. For example, a line ending
                // ",A1,1.0" followed by one ending ",A1,1.2" returns "1.2".
                Array.Reverse(lines);
                foreach (string line in lines)
                {
                    string[] parsedLine = line.Split(',');
                    // Only lines with exactly three fields can match; a timestamp or version that
                    // contains a comma splits into more fields and is skipped.
                    if (parsedLine.Length == 3 && parsedLine[1] == serialNumber)
                    {
                        return parsedLine[2];
                    }
                }
                return string.Empty;
            }
            catch (Exception)
            {
                // A missing or unreadable file gives an empty string, the same as when no serial
                // matches.
                return string.Empty;
            }
        }
    }
}
