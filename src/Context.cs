/*
 * Carries one upload's settings (device, model, port, file paths and messages) from the monitor
 * page to the controller, and Copy returns a new Context holding the same values.
 */
using System;
using DeviceFirmwareUpdaterPC.Utilities;

namespace DeviceFirmwareUpdaterPC
{
    public class Context
    {
        public DeviceType Device { get; set; }
        private string DriverFilenameAndPath { get; set; }
        public string HexFilenameAndPath { get; set; }
        public decimal Port;
        public String PortName
        {
            // Rebuilt from Port on every read; for example, Port 3 gives "COM3". decimal.ToInt32
            // drops any fractional part.
            get => "COM" + decimal.ToInt32(Port);
            private set {if (value == null) { throw new ArgumentNullException(nameof(value)); }}
        }
        public ModelType Model { get; set; }
        public string Message { get; set; }
        public string Notes { get; set; }

        /// <summary>
        /// Each read of Copy creates a new object, so changes made to the copy do not affect the
        /// original Context.
        /// </summary>
        public Context Copy {
            get {
                return new Context
                {
                    Port = this.Port,
                    Message = this.Message,
                    Notes = this.Notes,
                    Device = this.Device,
                    Model = this.Model,
                    DriverFilenameAndPath = this.DriverFilenameAndPath,
                    HexFilenameAndPath = this.HexFilenameAndPath,
                    PortName = this.PortName
                };
            }
        }
    }
}
