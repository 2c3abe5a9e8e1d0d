/*
 * Runs and shows one firmware update for a single port in its own window. The Ubicom model uses a
 * YModem transfer; every other model uses a Controller running on a background thread. Both
 * sources report through events wired on load, and each handler re-posts itself onto the UI thread
 * before it touches the progress bar or the status box. Per-port state lives in the Manager's
 * properties for the port: the constructor resets it, and the completion handler reads it to
 * choose the final message and color. Closing detaches the handlers, raises PortFinished, stops
 * the transfer and deletes the hex file and its binary copy from the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;

using DeviceFirmwareUpdaterPC;
using DeviceFirmwareUpdaterPC.Utilities;
using DeviceFirmwareUpdaterPC.Firmware;
using DeviceFirmwareUpdaterPC.Device.Physical;
using DeviceFirmwareUpdaterPC.Device.Ubicom;

namespace DeviceFirmwareUpdaterPC
{
    /// <summary>
    /// MonitorPage 
    /// </summary>
    public class MonitorPage : Form
    {
        /// <summary>
        ///  uploading data.
        /// </summary>
        public UploadData UploadData { get; private set; }
        /// <summary>
        /// Maps each upload result to the first status line shown on completion; None maps to an
        /// empty line.
        /// </summary>
        private readonly Dictionary<UploadResult, string> _uploadResultMap = new Dictionary<UploadResult, string>();
        private Controller _controller;
        private YModem _yModem;
        /// <summary>
        /// Bytes of file data that one progress-bar step stands for; it starts at 1024 and follows
        /// the block size the device reports.
        /// </summary>
        private ushort _currentMaxProgSize;
        /// <summary>
        /// Sent-byte count from the previous progress refresh, used to tell forward progress from a
        /// move back.
        /// </summary>
        private uint _oldSentProgSize;
        private Thread _updateThread;
        private readonly ManagerProperties _managerProperties;

        /// <summary>
        /// Updater Port Finished
        /// </summary>
        public static event UpdaterForm.PortFinishedHandler PortFinished;

        #region Constructor(s) and Destructor(s)
        /// <summary>
        /// Class Constructor
        /// </summary>
        /// <param name="uploadData">The uploadData Data.</param>
        public MonitorPage(UploadData uploadData)
        {
            UploadData = uploadData;

            // Clears the version, serial and result fields of this port's shared properties so
            // values from an earlier run on the same port don't carry into this one, and records
            // the hex file the transfer will read.
            _managerProperties = Manager.Instance.GetProperties((int)UploadData.TheContext.Port);
            _managerProperties.FromBootCodeVersion = null;
            _managerProperties.FromFirmwareVersion = null;
            _managerProperties.SerialNumber = null;
            _managerProperties.UploadResultCode = UploadResultCode.None;
            _managerProperties.HexFilenameAndPath = UploadData.TheContext.HexFilenameAndPath;

            // The table is filled once per form, guarded by the Passed key;
            // GetAcknowledgementValue falls back to a generic text for any result not added here.
            if (!_uploadResultMap.ContainsKey(UploadResult.Passed))
            {
                _uploadResultMap.Add(UploadResult.Passed, "Firmware update successful");
                _uploadResultMap.Add(UploadResult.Failed, "Firmware update failed!");
                _uploadResultMap.Add(UploadResult.Cancelled, "Firmware update cancelled!");
                _uploadResultMap.Add(UploadResult.Terminated, "Firmware update terminated!");
                _uploadResultMap.Add(UploadResult.Timeout, "Device not detected. Firmware update cancelled!");
                _uploadResultMap.Add(UploadResult.UnsupportedBootstrap, "Device bootstrap version is not supported. Firmware update cancelled!");
                _uploadResultMap.Add(UploadResult.None, "");
            }

            InitializeComponent();
        }
        #endregion

        #region Private Functions

        private void MonitorPageLoad(object sender, EventArgs e)
        {
            // If Load runs again while a controller exists, its port is stopped before a new
            // controller replaces it.
            if (_controller != null)
            {
                _controller.GetPort().Stop();
            }

            txtStatusErrors.Text = "";

            txtComPort.Text = $"{UploadData.TheContext.PortName} - {UploadData.TheContext.Model}";
            SetProgress(0);

            // Non-Ubicom models run Controller.StartUpdate on a background thread, which does not
            // keep the process alive on its own; Ubicom wires YModem, which has extra events for
            // maximum and increments.
            if (UploadData.TheContext.Model != ModelType.Ubicom)
            {
                _controller = new Controller(this);
                _controller.ProgressChanged += SetProgress;
                _controller.ErrorAdded += AddError;
                _controller.StatusUpdated += SetStatus;
                _controller.ProgressRefreshed += RefreshUpdateProgress;
                _controller.UploadFinished += FileUploadComplete;

                _updateThread = new Thread(_controller.StartUpdate)
                {
                    IsBackground = true,
                    Name = $@"Updater Thread - {UploadData.TheContext.Device}   {UploadData.TheContext.PortName}   {DateTime.Now}"
                };

                _updateThread.Start();
            }
            else
            {
                // The YModem source reads the hex path from the port's manager properties, which
                // the constructor set from the context.
                _yModem = new YModem(Manager.Instance.GetProperties((int)UploadData.TheContext.Port).HexFilenameAndPath, UploadData.TheContext.PortName);
                _yModem.ProgressIncremented += IncrementProgress;
                _yModem.ProgressReset += SetProgress;
                _yModem.ProgramStopped += Completed;
                _yModem.ErrorAdded += AddError;
                _yModem.StatusChanged += SetStatus;
                _yModem.ProgressUpdated += RefreshProgressUbicom;
                _yModem.MaxSet += SetMax;

                WorkerThread.GoWorkerThreads();
            }
            
            // The port's state is set to Idle only after the chosen transfer has been started.
            Manager.Instance.GetProperties((int)UploadData.TheContext.Port).CurState = UploadState.Idle;
        }
        private void MonitorPageFormClosing(object sender, FormClosingEventArgs e)
        {
            // Handlers are removed from whichever source Load created, chosen by the same model
            // test, so no progress or status callback reaches a closing form.
            if (UploadData.TheContext.Model == ModelType.Ubicom)
            {
                _yModem.ProgressIncremented -= IncrementProgress;
                _yModem.ProgressReset -= SetProgress;
                _yModem.ProgramStopped -= Completed;
                _yModem.ErrorAdded -= AddError;
                _yModem.StatusChanged -= SetStatus;
                _yModem.ProgressUpdated -= RefreshProgressUbicom;
                _yModem.MaxSet -= SetMax;
            }
            else
            {
                _controller.ProgressChanged -= SetProgress;
                _controller.ErrorAdded -= AddError;
                _controller.StatusUpdated -= SetStatus;
                _controller.ProgressRefreshed -= RefreshUpdateProgress;
                _controller.UploadFinished -= FileUploadComplete;
            }
            // Raises PortFinished with the port number before the transfer is stopped and its
            // files are removed.
            FreePort((int)UploadData.TheContext.Port);
            if (_controller != null)
            {
                if (_controller.GetPort() != null)
                {
                    _controller.GetPort().Stop();
                }
                _controller = null;
            }
            // The YModem transfer is stopped after its handlers are detached, so no late callbacks
            // reach a closing form, and before the files it sends are deleted.
            if (_yModem != null) { _yModem.StopProgram(); }
            // Derives the binary copy's name: C:\fw\app.hex gives app.hex, whose last extension is
            // then replaced with BINARY_FILE_EXTENSION. The name must contain a dot, and Replace
            // swaps every occurrence of the extension text, not only the last.
            string file = UploadData.TheContext.HexFilenameAndPath.Substring(UploadData.TheContext.HexFilenameAndPath.LastIndexOf(@"\") + 1);
            file = file.Replace(file.Substring(file.LastIndexOf(".")), Constants.BINARY_FILE_EXTENSION);

            // The binary stream is closed before the deletes so the file is no longer held open.
            Manager.Instance.GetProperties((int)UploadData.TheContext.Port).CloseBinaryFileStream();
            try
            {
                FileUtils.FileDelete(UploadData.TheContext.HexFilenameAndPath);
                FileUtils.FileDelete(Path.GetTempPath() + file);
            }
            catch (Exception)
            {
                // A failed delete only shows a message; closing continues.
                MessageBox.Show(Constants.FILE_DELETE_ERROR);
            }
        }
        /// <summary>
        /// Appends an error line and turns the form and log light red. SetStatus sets them back to
        /// the default color, so the color reflects whichever of the two ran last. Off the UI
        /// thread the call is queued with BeginInvoke, so the caller does not wait.
        /// </summary>
        private void AddError(string error)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Controller.MessageHandler(AddError), new object[] { error });
            }
            else
            {
                txtStatusErrors.AppendText(error + Environment.NewLine);

                BackColor = Constants.LIGHT_RED;
                txtStatusErrors.BackColor = Constants.LIGHT_RED;
                txtStatusErrors.Refresh();

                WindowState = FormWindowState.Normal;
                Activate();
            }
        }
        /// <summary>
        /// Off the UI thread this recolors synchronously through Invoke and does not restore or
        /// activate the window; only a call on the UI thread does both.
        /// </summary>
        private void ChangeFormColor(Color color)
        {
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)(() =>
                 {
                     BackColor = color;
                     txtStatusErrors.BackColor = color;
                 }));
            }
            else
            {
                BackColor = color;
                txtStatusErrors.BackColor = color;

                WindowState = FormWindowState.Normal;
                Activate();
            }
        }
        /// <summary>
        /// The int from YModem's stop event is not used; completion is handled the same way as for
        /// the Controller.
        /// </summary>
        private void Completed(int value)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new YModem.ProgressHandler(Completed), new object[] { value });
            }
            else
            {
                FileUploadComplete();
            }
        }
        /// <summary>
        /// Writes the mapped text for the port's UploadResult, stamps the end time and closes the
        /// binary stream, then adds lines for the specific result. For Passed the form turns green
        /// only after the SetStatus calls, which would otherwise reset the color. Failure outcomes
        /// end on AddError, leaving the form red. None has no case and adds only the blank line.
        /// </summary>
        public void FileUploadComplete()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new FileUploadCompleteHandler(FileUploadComplete));
            }
            else
            {

                SetStatus(GetAcknowledgementValue(Manager.Instance.GetProperties((int)UploadData.TheContext.Port).UploadResult));

                Manager.Instance.GetProperties((int)UploadData.TheContext.Port).ProgrammingEndTime = DateTime.Now;

                try
                {
                    Manager.Instance.GetProperties((int)UploadData.TheContext.Port).CloseBinaryFileStream();

                    SetStatus(Environment.NewLine);

                    switch (Manager.Instance.GetProperties((int)UploadData.TheContext.Port).UploadResult)
                    {
                        case UploadResult.Passed:

                            SetStatus(
                                $"{UploadData.TheContext.Model} has been successfully updated to {Manager.Instance.GetProperties((int)UploadData.TheContext.Port).ToFirmwareVersion}.");
                            SetStatus(
                                $"Duration of update: {Manager.Instance.GetProperties((int)UploadData.TheContext.Port).GetProgrammingDuration()}");

                            UploadData.TheContext.Notes = string.Empty;
                            // Fills the bar even if the last refresh did not reach Maximum.
                            SetProgress(pbUpload.Maximum);
                            ChangeFormColor(Color.LightGreen);
                            break;
                        case UploadResult.UnsupportedBootstrap:
                            AddError(
                                $"Unable to update the {UploadData.TheContext.Model} to {Manager.Instance.GetProperties((int)UploadData.TheContext.Port).ToFirmwareVersion}.");
                            AddError(
                                $"The selected model {UploadData.TheContext.Model} cannot be programmed in the field. Please contact Northwind Support at 555-0100 for support.");
                            break;
                        case UploadResult.Cancelled:

                            UploadData.TheContext.Message =
                                $"Cancelled update to {Manager.Instance.GetProperties((int)UploadData.TheContext.Port).ToFirmwareVersion}.";
                            AddError(UploadData.TheContext.Message);
                            break;
                        case UploadResult.Terminated:

                            UploadData.TheContext.Message =
                                $"Teminated update to {Manager.Instance.GetProperties((int)UploadData.TheContext.Port).ToFirmwareVersion}.";
                            AddError(UploadData.TheContext.Message);
                            break;
                        // Failed and Timeout share one text. HasProgrammingStarted is checked
                        // first, so an IncompatibleType code is reported only when programming
                        // never began.
                        case UploadResult.Failed:
                        case UploadResult.Timeout:

                            UploadData.TheContext.Message =
                                $"Failed to update the {UploadData.TheContext.Model} to {Manager.Instance.GetProperties((int)UploadData.TheContext.Port).ToFirmwareVersion}.";
                            AddError(UploadData.TheContext.Message);
                            if (Manager.Instance.GetProperties((int)UploadData.TheContext.Port).HasProgrammingStarted)
                            {
                                AddError("The device may not be usable by the datalogger until a successful firmware update is performed.");
                            }
                            else if (Manager.Instance.GetProperties((int)UploadData.TheContext.Port).UploadResultCode == UploadResultCode.IncompatibleType)
                            {
                                AddError($"Incompatible firmware for selected model {UploadData.TheContext.Model}. Please try again.");
                            }
                            break;
                    }

                }
                catch (Exception e)
                {
                    // Any exception while closing the stream or building messages is logged as an
                    // error line, which also turns the form red.
                    AddError($"Exception : {e.GetType().FullName} {e}");
                }
            }
        }
        private string GetAcknowledgementValue(UploadResult resultType)
        {
            if (_uploadResultMap.ContainsKey(resultType))
            {
                return _uploadResultMap[resultType];
            }
            return "Invalid upload result!";
        }

        /// <summary>
        /// Increments the update progress.
        /// </summary>
        private void IncrementProgress(int increment)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new YModem.ProgressHandler(IncrementProgress), new object[] { increment });
            }
            else
            {
                // An increment that would pass Maximum is dropped, not clamped: at Value 98 and
                // Maximum 100, an increment of 5 leaves 98.
                if (pbUpload.Value + increment <= pbUpload.Maximum)
                {
                    pbUpload.Value += increment;
                }
            }
        }
        /// <summary>
        /// Uses one step per 1024 bytes plus one, so a 10,000-byte file gives 9 + 1 = 10 steps. The
        /// current sent count becomes the baseline, so only later growth advances the bar. It sets
        /// Minimum directly, so it must be called on the UI thread.
        /// </summary>
        public void InitializeProgress()
        {
            _currentMaxProgSize = 1024;
            pbUpload.Minimum = 0;
            SetMax((int)(Manager.Instance.GetProperties((int)UploadData.TheContext.Port).ProgControl.FileSizeB / _currentMaxProgSize) + 1);
            SetProgress(0);
            _oldSentProgSize = Manager.Instance.GetProperties((int)UploadData.TheContext.Port).ProgControl.SentProgDataSize;
        }
        /// <summary>
        /// Ubicom progress uses a 0 to 100 scale; Minimum is set directly here too, so this also
        /// needs the UI thread.
        /// </summary>
        public void InitializeProgressUbicom()
        {
            pbUpload.Minimum = 0;
            SetMax(100);
            SetProgress(0);
        }
        private void FreePort(int portNum)
        {
            // With no subscribers nothing is raised.
            PortFinished?.Invoke(portNum);
        }
        private void RefreshUpdateProgress(ProgControlRecord record)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new RefreshProgressHandler(RefreshUpdateProgress), new object[] { record });
            }
            else
            {
                // When the device reports a new positive block size, the step size follows it, and
                // the bar restarts at 0 before the new maximum is set, keeping Value in range. For
                // example, block 512 with a 10,000-byte file gives 19 + 1 = 20 steps.
                if ((record.MaxProgDataSize > 0) && (record.MaxProgDataSize != _currentMaxProgSize))
                {
                    _currentMaxProgSize = record.MaxProgDataSize;
                    var maxValue = (int)(record.FileSizeB / _currentMaxProgSize) + 1;
                    SetProgress(0);
                    SetMax(maxValue);
                }
                // A drop of more than one block means the transfer moved back, so the bar jumps to
                // sent bytes divided by block size. With block 1024, old 8192 and now 6144: 8192 >
                // 7168, so the bar shows 6 and 6144 becomes the baseline.
                if (_oldSentProgSize > (record.SentProgDataSize + _currentMaxProgSize))
                {
                    SetProgress((int)(record.SentProgDataSize / _currentMaxProgSize));
                    _oldSentProgSize = record.SentProgDataSize;
                }
                else if (record.SentProgDataSize > _oldSentProgSize)
                {
                    // Forward progress adds exactly one step per refresh, however many bytes were
                    // sent. If the bar is already full, Maximum first grows by one. No step is
                    // added once sent bytes reach the file size, but the baseline still moves.
                    if (record.SentProgDataSize < record.FileSizeB)
                    {
                        if (pbUpload.Value >= pbUpload.Maximum)
                        {
                            SetMax(pbUpload.Maximum + 1);
                        }
                        IncrementProgress(1);
                    }
                    _oldSentProgSize = record.SentProgDataSize;
                }
            }
        }
        private void RefreshProgressUbicom()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new YModem.RefreshHandler(RefreshProgressUbicom), new object[] { });
            }
            else
            {
                
            }
        }
        private void SetMax(int value)
        {
            if (InvokeRequired)
            {
                // Queued with BeginInvoke off the UI thread, so calls from a worker apply later,
                // in the order they were posted.
                BeginInvoke(new YModem.ProgressHandler(SetMax), new object[] { value });
            }
            else
            {
                pbUpload.Maximum = value;
            }

        }
        private void SetProgress(int value)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new YModem.ProgressHandler(SetProgress), new object[] { value });
            }
            else
            {
                // ProgressBar throws ArgumentOutOfRangeException for a value outside Minimum to
                // Maximum, so callers pass 0, Maximum or a value derived from the same step size.
                pbUpload.Value = value;
            }

        }
        private void SetStatus(string currentStatus)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Controller.MessageHandler(SetStatus), new object[] { currentStatus });
            }
            else
            {
                // Every status line resets the form and log to the default color and brings the
                // window up, clearing any red left by an earlier error.
                BackColor = SystemColors.ControlLightLight;
                txtStatusErrors.BackColor = SystemColors.ControlLightLight;

                txtStatusErrors.AppendText(currentStatus + Environment.NewLine);
                txtStatusErrors.Refresh();

                WindowState = FormWindowState.Normal;
                Activate();
            }
        }

        #endregion

        #region System Generated

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container when one is present, then the base form.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out a fixed 400 by 400 window and wires Load and FormClosing, which start and end
        /// the update.
        /// </summary>
        private void InitializeComponent()
        {
            this.pbUpload = new System.Windows.Forms.ProgressBar();
            this.txtComPort = new System.Windows.Forms.Label();
            txtStatusErrors = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // pbUpload
            // 
            this.pbUpload.Location = new System.Drawing.Point(12, 47);
            this.pbUpload.Name = "pbUpload";
            this.pbUpload.Size = new System.Drawing.Size(359, 23);
            this.pbUpload.TabIndex = 13;
            // 
            // txtComPort
            // 
            this.txtComPort.AutoSize = true;
            this.txtComPort.Font = new System.Drawing.Font("Microsoft Sans Serif", 20F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtComPort.Location = new System.Drawing.Point(6, 13);
            this.txtComPort.Name = "txtComPort";
            this.txtComPort.Size = new System.Drawing.Size(77, 31);
            this.txtComPort.TabIndex = 14;
            this.txtComPort.Text = "COM";
            // 
            // txtStatusErrors
            // 
            this.txtStatusErrors.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.txtStatusErrors.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtStatusErrors.Location = new System.Drawing.Point(12, 77);
            this.txtStatusErrors.Name = "txtStatusErrors";
            this.txtStatusErrors.ReadOnly = true;
            this.txtStatusErrors.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.None;
            this.txtStatusErrors.Size = new System.Drawing.Size(359, 272);
            this.txtStatusErrors.TabIndex = 15;
            this.txtStatusErrors.Text = "";
            // 
            // MonitorPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.ClientSize = new System.Drawing.Size(384, 361);
            this.Controls.Add(this.txtStatusErrors);
            this.Controls.Add(this.txtComPort);
            this.Controls.Add(this.pbUpload);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(400, 400);
            this.MinimumSize = new System.Drawing.Size(400, 400);
            this.Name = "MonitorPage";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Device Firmware Updater";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MonitorPageFormClosing);
            this.Load += new System.EventHandler(this.MonitorPageLoad);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.ProgressBar pbUpload;
        private System.Windows.Forms.Label txtComPort;
        private IContainer components;
        /// <summary>
        /// Holds both status and error lines; its background color shows which kind was written
        /// last, or green after a pass.
        /// </summary>
        private RichTextBox txtStatusErrors;
        #endregion
    }
}
