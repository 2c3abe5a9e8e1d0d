/*
 * Starts the Windows Forms application on a single-threaded apartment thread and runs UpdaterForm
 * until it closes; UploadData carries one Context and a version flag to each upload thread.
 */
using System;
using System.Windows.Forms;

namespace DeviceFirmwareUpdaterPC
{
    public class UploadData
    {
        /// <summary>
        /// UpdaterForm always passes its constant false here.
        /// </summary>
        public bool IgnoreG5Version { get; private set; }
        public Context TheContext { get; private set; }

        public UploadData(bool ignoreG5Version, Context theContext)
        {
            IgnoreG5Version = ignoreG5Version;
            TheContext = theContext;
        }
    }

    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UpdaterForm());
        }
    }
}
