/*
 * Runs the main window on a real message loop and drives it through queued steps. Drive starts a
 * timer once the window is shown. On each tick it either answers an open message box or file
 * dialog, or posts the next step to the window's thread, or closes the window once no steps are
 * left. Message texts are collected in _messages, and the file dialogs take their names from
 * _files in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DeviceFirmwareUpdaterPC.Utilities;
using Xunit;

namespace DeviceFirmwareUpdaterPC.Tests
{
    /// <summary>
    /// The main window, driven as a user drives it: each step runs on the window's thread, and the
    /// message boxes and file dialogs that a step opens are answered.
    /// </summary>
    public class UpdaterFormTests
    {
        private readonly List<string> _messages = new List<string>();
        /// <summary>
        /// File names for the file dialogs, taken one per dialog in the order they open.
        /// </summary>
        private readonly Queue<string> _files = new Queue<string>();

        private void Drive(UpdaterForm form, params Action[] steps)
        {
            var pending = new Queue<Action>(steps);
            // A Windows Forms timer ticks on the window's thread, and it keeps ticking inside the
            // nested loop of a modal dialog, so it can answer dialogs that a step opened.
            var timer = new Timer { Interval = 300 };
            timer.Tick += (sender, e) =>
            {
                // Any other visible form is treated as the dialog a step opened.
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != form && open.Visible);
                if (dialog != null)
                {
                    // A private msgbox_text field marks a message box, and its text is read by
                    // reflection.
                    var message = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (message != null)
                    {
                        _messages.Add((string)message.GetValue(dialog));
                    }
                    else
                    {
                        var label = dialog.Controls.OfType<Label>().Single(l => l.Text == "File name:");
                        // The file name box is taken to be the combo box nearest in height to the
                        // "File name:" label.
                        dialog.Controls.OfType<ComboBox>().OrderBy(c => Math.Abs(c.Top - label.Top)).First().Text = _files.Dequeue();
                    }
                    dialog.Controls.OfType<Button>().First(b => b.Text == "OK" || b.Text == "Open").PerformClick();
                }
                else if (pending.Count > 0)
                {
                    // BeginInvoke posts the step instead of running it here, so a step that opens
                    // a modal dialog does not block this tick.
                    form.BeginInvoke(pending.Dequeue());
                }
                else
                {
                    timer.Stop();
                    form.Close();
                }
            };
            // The timer starts only once the window is shown, so the first step runs after the
            // window has loaded its settings.
            form.Shown += (sender, e) => timer.Start();
            // ShowDialog blocks until the last tick closes the window.
            form.ShowDialog();
            timer.Dispose();
        }

        private static T Get<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls[name];
        }

        [Fact]
        public void MainWindowOffersGoesModelsAndPortsAndKeepsTheUserSettings()
        {
            var settings = Properties.Settings.Default;
            settings.Device = "GOES";
            settings.Model = "G6";
            settings.Path = "G61_APP_V2.7.hex";
            // Two pseudo-terminals make COM17 and COM20 appear as ports for the window's list.
            using (new Pty("COM17"))
            using (new Pty("COM20"))
            {
                // The saved port is not the list's first entry, which is selected when none comes back.
                var names = Device.Port.GetPortNames();
                settings.COM = names.Last();
                var form = new UpdaterForm();
                string[] devices = null, models = null, ports = null;
                string model = null, path = null, port = null;
                Drive(form, () =>
                {
                    devices = Get<ComboBox>(form, "cbxDevice").Items.Cast<object>().Select(i => i.ToString()).ToArray();
                    models = Get<ComboBox>(form, "cbxModel").Items.Cast<object>().Select(i => i.ToString()).ToArray();
                    ports = Get<ComboBox>(form, "cbxPorts").Items.Cast<object>().Select(i => i.ToString()).ToArray();
                    model = Get<ComboBox>(form, "cbxModel").Text;
                    path = Get<TextBox>(form, "txtFile").Text;
                    port = Get<ComboBox>(form, "cbxPorts").Text;
                    // Changing the model and port lets the test check afterwards that the window
                    // saved them.
                    Get<ComboBox>(form, "cbxModel").SelectedItem = ModelType.G5;
                    Get<ComboBox>(form, "cbxPorts").SelectedIndex = 0;
                });

                Assert.Equal(new[] { "GOES" }, devices);
                Assert.Equal(new[] { "G5", "G6" }, models);
                Assert.Contains("COM17", ports);
                Assert.All(ports, name => Assert.StartsWith("COM", name));
                Assert.Equal("G6", model);
                Assert.Equal("G61_APP_V2.7.hex", path);
                Assert.Equal(names.Last(), port);
                // Reload reads the saved settings back: the new model, an empty path after the
                // model change, and the first port.
                settings.Reload();
                Assert.Equal("G5", settings.Model);
                Assert.Equal(string.Empty, settings.Path);
                Assert.Equal(names.First(), settings.COM);
            }
        }

        [Fact]
        public void FileMustNameTheModelAndAnUploadNeedsAFileAndAPort()
        {
            var settings = Properties.Settings.Default;
            settings.Device = "GOES";
            settings.Model = "G6";
            settings.Path = string.Empty;
            var g5File = Path.GetFullPath("G5_APP_V2.7.hex");
            var g6File = Path.GetFullPath("G61_APP_V2.7.hex");
            File.WriteAllText(g5File, string.Empty);
            File.WriteAllText(g6File, string.Empty);
            // The G5 file is offered first and must be refused because the model is G6. The G6
            // file is offered second and accepted.
            _files.Enqueue(g5File);
            _files.Enqueue(g6File);
            try
            {
                var form = new UpdaterForm();
                string afterRefusal = null, chosen = null;
                var enabledAgain = false;
                // Steps: upload with no file, pick the G5 file, note the empty file box and pick
                // again, then clear the port and try to upload, and finally read whether the
                // upload button is enabled.
                Drive(form,
                    () => Get<Button>(form, "btnUpload").PerformClick(),
                    () => Get<Button>(form, "btnOpenFile").PerformClick(),
                    () =>
                    {
                        afterRefusal = Get<TextBox>(form, "txtFile").Text;
                        Get<Button>(form, "btnOpenFile").PerformClick();
                    },
                    () =>
                    {
                        chosen = Get<TextBox>(form, "txtFile").Text;
                        Get<ComboBox>(form, "cbxPorts").SelectedIndex = -1;
                        Get<Button>(form, "btnUpload").PerformClick();
                    },
                    () => enabledAgain = Get<Button>(form, "btnUpload").Enabled);

                Assert.Equal(new[]
                {
                    "You must select both a file to upload, and a COM port to use.",
                    "Please select firmware that is compatible with the selected model.",
                    "You must select both a file to upload, and a COM port to use."
                }, _messages);
                Assert.Equal(string.Empty, afterRefusal);
                Assert.Equal(g6File, chosen);
                // After a refused upload the button is enabled again, so the user can retry.
                Assert.True(enabledAgain);
            }
            finally
            {
                File.Delete(g5File);
                File.Delete(g6File);
            }
        }
    }
}
