/*
 * Checks what ManagerProperties derives from a firmware file name and whether an image is accepted
 * for upload. Setting HexFilenameAndPath alone gives the device id, model and version. Opening
 * converts a hex file into the temp folder, or opens a .BIN file as it is, and the validity check
 * compares the image's load address with the application address for the model.
 */
using System.IO;
using System.Linq;
using DeviceFirmwareUpdaterPC.Firmware;
using DeviceFirmwareUpdaterPC.Utilities;
using Xunit;

namespace DeviceFirmwareUpdaterPC.Tests
{
    public class ManagerPropertiesTests
    {
        [Theory]
        [InlineData("G61_APP_V2.7-COM3.hex", "G61", ModelType.G6, "V2.7")]
        [InlineData("fw/g5_app_2.7.hex", "G5", ModelType.G5, "V2.7")]
        [InlineData("G61_BOOT_v1.2.hex", "G61", ModelType.G6, "V1.2")]
        [InlineData("X9_APP_V1.0.hex", "X9", ModelType.Undefined, "V1.0")]
        [InlineData("G61APPV27.hex", "", ModelType.Undefined, "")]
        public void FileNameGivesDeviceIdModelAndVersion(string name, string deviceId, ModelType model, string version)
        {
            var properties = new ManagerProperties { HexFilenameAndPath = name };

            Assert.Equal(deviceId, properties.SelectedDeviceIdStr);
            Assert.Equal(model, properties.SelectedModelType);
            Assert.Equal(version, properties.ToFirmwareVersion);
        }

        [Theory]
        [InlineData("G61_APP_V2.7.HEX", 0x08004000u, true)]
        [InlineData("G5_APP_V2.7.HEX", 0x01004000u, true)]
        [InlineData("G5_APP_V2.7.HEX", 0x08004000u, false)]
        [InlineData("G61_APP_V2.7.HEX", 0x01004000u, false)]
        [InlineData("G61_BOOT_V2.7.HEX", 0x08000000u, false)]
        public void BinaryIsValidOnlyForTheModelsApplicationLoadAddress(string name, uint address, bool valid)
        {
            HexImage.Write(name, address, HexImage.Data(64));
            var properties = new ManagerProperties { HexFilenameAndPath = name };
            string error = null;
            // The handler records the last error message the properties report, so the check can
            // tell a reported refusal from a silent one.
            properties.ErrorAdded += message => error = message;
            try
            {
                Assert.True(properties.ConvertAndOpenBinaryFileStream());

                Assert.Equal(valid, properties.IsValidBinaryFile());
                // A wrong load address for an application is refused with a message, while a BOOT
                // file is refused without any message.
                Assert.Equal(valid || name.Contains("BOOT") ? null : "Upload aborted. Invalid application load address!", error);
            }
            finally
            {
                properties.CloseBinaryFileStream();
                File.Delete(name);
                File.Delete(Path.Combine(Path.GetTempPath(), Path.ChangeExtension(name, ".fwb")));
            }
        }

        [Fact]
        public void BinaryImageIsOpenedAsItIs()
        {
            // A binary image already starts with its big-endian load address, 0x08004000 here,
            // which is the G61 application address.
            var image = new byte[] { 0x08, 0x00, 0x40, 0x00 }.Concat(HexImage.Data(64)).ToArray();
            File.WriteAllBytes("G61_APP_V2.6.BIN", image);
            var properties = new ManagerProperties { HexFilenameAndPath = "G61_APP_V2.6.BIN" };
            try
            {
                Assert.True(properties.ConvertAndOpenBinaryFileStream());

                Assert.Equal((uint)image.Length, properties.ProgControl.FileSizeB);
                Assert.True(properties.IsValidBinaryFile());
            }
            finally
            {
                properties.CloseBinaryFileStream();
                File.Delete("G61_APP_V2.6.BIN");
            }
        }
    }
}
