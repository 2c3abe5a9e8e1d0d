/*
 * Lets the user pick a device, model, COM port and firmware file, and keeps those choices in
 * application settings between runs. On upload it builds one Context from the controls, copies the
 * firmware file next to the executable with the port name in its name, and starts a background
 * thread that shows a MonitorPage dialog for that context. The upload button stays disabled until
 * MonitorPage raises its static PortFinished event. On load the device must be restored before the
 * model, because changing the device selection repopulates the model list through
 * CbDeviceSelectedIndexChanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
// ReSharper disable UnusedMember.Local
// ReSharper disable LocalizableElement
// ReSharper disable ConvertClosureToMethodGroup
// ReSharper disable SwitchStatementMissingSomeCases
// ReSharper disable IdentifierTypo
// ReSharper disable PatternIsRedundant
// ReSharper disable InconsistentNaming

namespace DeviceFirmwareUpdaterPC
{
    using System.Windows.Forms;

    using DeviceFirmwareUpdaterPC.Utilities;
    using DeviceFirmwareUpdaterPC.Firmware;

    using Path = System.IO.Path;

    public partial class UpdaterForm : Form
    {
        /// <summary>
        /// Rebuilt on every upload click and filled by SaveContext with a single context.
        /// </summary>
        private List<Context> _contextList;
        /// <summary>
        /// Composite file-dialog filter: {0} takes the device id string and {1} the version
        /// pattern.
        /// </summary>
        private string _formatFileFilter;
        /// <summary>
        /// Overwritten on each loop pass in UploadClick, so it refers only to the most recently
        /// started thread.
        /// </summary>
        private Thread _monitorThread;

        /// <summary>
        /// Passed as IgnoreG5Version into every UploadData built here.
        /// </summary>
        private const bool _ignoreVersion = false;
        /// <summary>
        /// Port names read once at load, so ports attached later appear only after a restart.
        /// </summary>
        private List<string> _comList;

        public UpdaterForm()
        {
            InitializeComponent();
        }

        #region "Events"

        private void CbDeviceSelectedIndexChanged(object sender, EventArgs e)
        {
            PopulateModel();
        }

        private void CbModelSelectedIndexChanged(object sender, EventArgs e)
        {
            // A file chosen for another model no longer applies, so the path is cleared.
            txtFile.Text = "";
        }

        private void OpenFileClick(object sender, EventArgs e)
        {
            // Ubicom firmware is filtered as .bin and all other devices as .a79 or .hex. With "*"
            // as the version, each pattern matches any file whose name contains the device id
            // string.
            _formatFileFilter = (DeviceType)cbxDevice.SelectedItem == DeviceType.Ubicom ? "BIN|*{0}*V{1}*.bin" : "A79|*{0}*V{1}*.a79|HEX|*{0}*V{1}*.hex";
            var filefilter = string.Format(_formatFileFilter, Manager.GetDeviceIdStr((ModelType)cbxModel.SelectedItem), "*");

			if ((DeviceType)cbxDevice.SelectedItem == DeviceType.SDI && (ModelType)cbxModel.SelectedItem == ModelType.G5)
			{
				filefilter = string.Format(_formatFileFilter, Manager.GetDeviceIdStr((ModelType)cbxModel.SelectedItem), "*");
			}


            var theFileDialog = new OpenFileDialog();

            theFileDialog.Filter = filefilter;

            if (theFileDialog.ShowDialog() == DialogResult.OK)
            {
                // The filter only narrows the listing and the user can type any name, so the name
                // is rechecked case-insensitively for the model's device id string.
                if (!theFileDialog.FileName.ToLower().Contains(Manager.GetDeviceIdStr((ModelType)cbxModel.SelectedItem).ToLower()))
                {
                    MessageBox.Show("Please select firmware that is compatible with the selected model.");
                    return;
                }

                txtFile.Text = theFileDialog.FileName;
                // Moves the caret to the end so the file name, not the start of the path, shows in
                // the narrow box.
                txtFile.Select(txtFile.Text.Length, 0);
            }
        }

        private void UpdaterFormLoad(object sender, EventArgs e)
        {
            _comList = new List<string>(Device.Port.GetPortNames());

            #region fill view from sort of persisted settings

            // Binding the list fills the device box; setting Text next selects the saved device,
            // which repopulates the model box before the model is restored.
            cbxDevice.DataSource = Manager.DeviceTypes;

            #endregion

            cbxDevice.Text = Properties.Settings.Default.Device;
            cbxModel.Text = Properties.Settings.Default.Model;
            txtFile.Text = Properties.Settings.Default.Path;
            txtFile.Select(txtFile.Text.Length, 0);

            cbxPorts.DataSource = _comList;

            cbxPorts.Text = Properties.Settings.Default.COM;

            Application.DoEvents();
        }

        private void UpdaterFormFormClosed(object sender, FormClosedEventArgs e)
        {
            Properties.Settings.Default.Model = cbxModel.Text;
            Properties.Settings.Default.Device = cbxDevice.Text;
            Properties.Settings.Default.COM = cbxPorts.Text;
            Properties.Settings.Default.Path = txtFile.Text;
            // MonitorPage.PortFinished is static, so without this it would keep calling into the
            // closed form.
            MonitorPage.PortFinished -= PortFinished;
            Properties.Settings.Default.Save();
        }

        private void UploadClick(object sender, EventArgs e)
        {
            // Disabled at once so a second click cannot start another upload. Each early return
            // and the catch below re-enable it, and otherwise PortFinished does.
            btnUpload.Enabled = false;
            if (txtFile.Text == "" || cbxPorts.SelectedItem == null)
            {
                MessageBox.Show(@"You must select both a file to upload, and a COM port to use.");
                btnUpload.Enabled = true;
                return;
            }
            if (cbxPorts.SelectedIndex.ToString() == String.Empty)
            {
                MessageBox.Show(@"You must select both a file to upload, and a COM port to use.");
                btnUpload.Enabled = true;
                return;
            }
            _contextList = new List<Context>();
            SaveContext();
            try
            {
                foreach (var context in _contextList)
                {
                    //copy the hex file to a file that has the com port thats doing the download in it

                    var assembly = Assembly.GetExecutingAssembly();
                    var thePath = Path.GetDirectoryName(assembly.Location);
                    var theShortFilename = Path.GetFileName(context.HexFilenameAndPath);
                    var sComPort = "-" + context.PortName;
                    var theExtension = Path.GetExtension(theShortFilename);
                    // A name with no extension gets an empty extension, so the port suffix is
                    // simply appended at the end.
                    if ((theShortFilename == null) || (thePath == null) || (theExtension == null))
                    {
                        throw new System.IO.FileNotFoundException();
                    }
                    // The suffix goes before the extension: for "fw.hex" and a PortName of "COM3",
                    // the length is 6 and the extension is 4, so the insert is at 2 and gives
                    // "fw-COM3.hex". The copy beside the executable is replaced on each upload and
                    // becomes the context's source, so the chosen file itself is not used.
                    var theNewFilename = theShortFilename.Insert((theShortFilename.Length - theExtension.Length), sComPort);

                    //delete the copy if it exists
                    FileUtils.FileDelete(thePath + "\\" + theNewFilename);

                    //make the copy
                    System.IO.File.Copy(context.HexFilenameAndPath, thePath + "\\" + theNewFilename);

                    //make the copy the source to load
                    context.HexFilenameAndPath = thePath + "\\" + theNewFilename;

                    var uploadData = new UploadData(_ignoreVersion, context);
                    // A background thread keeps the form responsive while the modal monitor runs,
                    // and it does not keep the process alive after exit.
                    _monitorThread = new Thread(StartTheUpload)
                    {
                        IsBackground = true,
                        Name = "MonitorPage Thread - " + context.PortName + DateTime.Now
                    };
                    _monitorThread.Start(uploadData);
                    // Removed before it is added, so repeated uploads keep one subscription to the
                    // static event, which closing the form removes.
                    MonitorPage.PortFinished -= PortFinished;
                    MonitorPage.PortFinished += PortFinished;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                btnUpload.Enabled = true;
            }
        }

        /// <summary>
        /// Called from whichever thread raises the event. portNum is not used, so any finishing
        /// port re-enables the button.
        /// </summary>
        private void PortFinished(Int32 portNum)
        {
            if (btnUpload.InvokeRequired)
            {
                // Invoke moves the change onto the form's thread, because controls may only be
                // touched from the thread that owns them.
                btnUpload.Invoke((MethodInvoker)delegate
                {
                    btnUpload.Enabled = true;
                });
            }
            else
            {
                btnUpload.Enabled = true;
            }
        }

        #endregion

        #region "Private Methods"

        private static readonly object s_lockObj = new object();
        public delegate void PortFinishedHandler(Int32 portNum);

        /// <summary>
        /// Clears the model list and disables it first, so with no device selected (index -1) it
        /// stays empty and unusable.
        /// </summary>
        private void PopulateModel()
        {

            cbxModel.DataSource = null;
            cbxModel.Enabled = false;
            if ((cbxDevice.SelectedIndex >= 0))
            {
                cbxModel.DataSource = Manager.GetModels((DeviceType)cbxDevice.SelectedItem);
                cbxModel.Enabled = true;
            }
        }

        private void SaveContext()
        {
            // Drops the first three characters of the port name, so "COM12" becomes 12. Any rest
            // that is not a number, including an empty one from "COM", gives 0. A name shorter
            // than three characters makes Substring throw.
            var portnum = cbxPorts.SelectedItem.ToString().Substring(3).StrToInt(0);

            var context = new Context
            {
                Port = portnum,
                Model = (ModelType) cbxModel.SelectedItem,
                Device = (DeviceType) cbxDevice.SelectedItem,
                HexFilenameAndPath = txtFile.Text
            };

            _contextList.Add(context.Copy);
        }

        private void StartTheUpload(object uploadData)
        {
            // Runs on the monitor thread. ShowDialog runs a modal message loop here, so the thread
            // lives until the dialog closes.
            var monitorForm = new MonitorPage(uploadData as UploadData);
            monitorForm.StartPosition = FormStartPosition.CenterScreen;
            // Mono raises Load, which starts the upload thread, before it records the window's
            // thread, so InvokeRequired would answer false on that thread; creating the handle
            // first records it.
            _ = monitorForm.Handle;
            monitorForm.ShowDialog();
        }
        #endregion
    }
}
