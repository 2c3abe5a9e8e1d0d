/*
 * Checks how a firmware version is looked up for a serial number in the history file, where each
 * line holds a timestamp, a serial number and a firmware version separated by commas.
 */
using System.IO;
using Xunit;

namespace DeviceFirmwareUpdaterPC.Tests
{
    public class ControllerTests
    {
        [Fact]
        public void NewestHistoryLineForTheSerialNumberGivesItsFirmware()
        {
            // The file mixes a second serial number, a line without commas and a serial number
            // (12345) that only starts with 1234, so only whole-field matches on 1234 count. The
            // newer of the two 1234 lines gives 2.5.
            File.WriteAllLines(Constants.SERIAL_FIRMWARE_FILENAME, new[]
            {
                "12/1/2026 9:00:00 AM,1234,2.3",
                "12/2/2026 9:00:00 AM,9999,3.1",
                "12/3/2026 9:00:00 AM,1234,2.5",
                "a line with no fields",
                "12/4/2026 9:00:00 AM,12345,2.9"
            });
            try
            {
                Assert.Equal("2.5", Controller.GetFirmwareForSerialFromFile("1234"));
                // A serial number that has no line returns an empty string, not null.
                Assert.Equal(string.Empty, Controller.GetFirmwareForSerialFromFile("4321"));
            }
            finally
            {
                // The history file is at a fixed name in the working folder, so it is removed even
                // when an assertion fails.
                File.Delete(Constants.SERIAL_FIRMWARE_FILENAME);
            }
        }
    }
}
