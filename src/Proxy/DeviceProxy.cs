/*
 * Routes commands arriving from the logger device to caller-supplied handlers and hands back
 * whatever reply each handler returns. SetMessageHandlers stores one handler per command family
 * and then registers IncomingCommandHandler with the device, so the handlers must be set before
 * the device can deliver commands. Both start-upload kinds share one handler. All error kinds
 * share the error handler, which also receives text describing the failure. A command kind without
 * a case raises ProtocolException.
 */
using DeviceFirmwareUpdaterPC.Device;
using DeviceFirmwareUpdaterPC.Device.Physical;
using DeviceFirmwareUpdaterPC.Messages;
using DeviceFirmwareUpdaterPC.Messages.Command;
using DeviceFirmwareUpdaterPC.Utilities;

namespace DeviceFirmwareUpdaterPC.Proxy
{
    public class DeviceProxy
    {
        /// <summary>
        /// Handler for a command that needs no extra data; its return value becomes the reply given
        /// back to the device.
        /// </summary>
        public delegate IFirmwareReply UploadHandler(IFirmwareCommand command);

        /// <summary>
        /// Shape of the callback given to the device; the reply comes back through the out
        /// parameter.
        /// </summary>
        public delegate void CommandHandler(IFirmwareCommand command, out IFirmwareReply reply);

        /// <summary>
        /// Error handler; its message argument is the text chosen in IncomingCommandHandler for the
        /// error kind.
        /// </summary>
        public delegate IFirmwareReply UploadErrorHandler(IFirmwareCommand command, string message);

        /// <summary>
        /// Device that delivers incoming commands; it is set once, at construction.
        /// </summary>
        private readonly ILoggerDevice _device;

        /// <summary>
        /// These fields stay null until SetMessageHandlers runs, and invoking one before then
        /// throws NullReferenceException.
        /// </summary>
        private UploadHandler _deviceInfoHandler;
        private UploadHandler _idFlashOkHandler;
        private UploadErrorHandler _errorHandler;
        private UploadHandler _moreProgramDataHandler;
        private UploadHandler _programDataOkHandler;
        private UploadHandler _retryHandler;
        private UploadHandler _startUploadHandler;
        private UploadHandler _terminateHandler;
        private UploadHandler _unknownHandler;
        private UploadHandler _bootPasswordHandler;

        public DeviceProxy(ILoggerDevice device)
        {
            _device = device;
        }

        public void SetMessageHandlers(UploadHandler startUploadHandler, UploadHandler deviceInfoHandler,
            UploadHandler bootPasswordHandler, UploadHandler idFlashOkHandler, UploadHandler unknownHandler, UploadHandler retryHandler,
            UploadHandler terminateHandler, UploadHandler moreProgramDataHandler, UploadHandler programDataOkHandler,
            UploadErrorHandler errorHandler)
        {
            _startUploadHandler = startUploadHandler;
            _deviceInfoHandler = deviceInfoHandler;
            _bootPasswordHandler = bootPasswordHandler;
            _idFlashOkHandler = idFlashOkHandler;
            _unknownHandler = unknownHandler;
            _retryHandler = retryHandler;
            _terminateHandler = terminateHandler;
            _moreProgramDataHandler = moreProgramDataHandler;
            _programDataOkHandler = programDataOkHandler;
            _errorHandler = errorHandler;

            // Registration comes after every field is assigned, so a command delivered right away
            // finds its handler set.
            _device.SetMessageHandlers(IncomingCommandHandler);
        }

        /// <summary>
        /// Dispatches on command.Kind and casts to the matching class; a command whose Kind
        /// disagrees with its runtime class makes the cast throw InvalidCastException.
        /// </summary>
        private void IncomingCommandHandler(IFirmwareCommand command, out IFirmwareReply reply)
        {
            // Default null reply; each case below overwrites it with its handler's result.
            reply = null;
            switch (command.Kind)
            {
                // StartUploadSdi and StartUpload both go to the same start-upload handler.
                case CommandKind.StartUploadSdi:
                    var startUploadSdiCommand = (StartUploadSdiCommand)command;
                    reply = _startUploadHandler(startUploadSdiCommand);
                    break;
                case CommandKind.StartUpload:
                    var startUpload = (StartUploadCommand)command;
                    reply = _startUploadHandler(startUpload);
                    break;
                case CommandKind.MoreProgramData:
                    var programDataMore = (ProgramDataMoreCommand)command;
                    reply = _moreProgramDataHandler(programDataMore);
                    break;
                case CommandKind.IdentifyFlashOk:
                    var identifyFlashOk = (IdentifyFlashOkCommand)command;
                    reply = _idFlashOkHandler(identifyFlashOk);
                    break;
                case CommandKind.ProgramDataOk:
                    var programDataOk = (ProgramDataOkCommand)command;
                    reply = _programDataOkHandler(programDataOk);
                    break;
                case CommandKind.Unknown:
                    var unknown = (UnknownCommand)command;
                    reply = _unknownHandler(unknown);
                    break;
                case CommandKind.BootPassword:
                    var bootPassword = (BootPasswordCommand)command;
                    reply = _bootPasswordHandler(bootPassword);
                    break;
                case CommandKind.DeviceInfo:
                    var deviceInfo = (DeviceInfoCommand)command;
                    reply = _deviceInfoHandler(deviceInfo);
                    break;
                case CommandKind.ProgramDataChecksumError:
                case CommandKind.ProgramDataAddressError:
                case CommandKind.ProgramDataVerifyError:
                case CommandKind.IdentifyFlashError:
                case CommandKind.ProgramDataError:
                    // Stays empty if the command's class passes none of the tests below, and the
                    // error handler then gets an empty string.
                    var errMessage = string.Empty;
                    // The text comes from the first class test that matches the command's runtime
                    // type, not from Kind.
                    if (command is IdentifyFlashErrorCommand)
                        errMessage = "Flash unrecognizable";
                    else if (command is ProgramDataAddressErrorCommand)
                        errMessage = "Upload address incorrect";
                    else if (command is ProgramDataVerifyErrorCommand)
                        errMessage = "Verifying failed";
                    else if (command is ProgramDataErrorCommand)
                        errMessage = "The flash device is not recognised. Please check that flash type and load address are correct";
                    else if (command is ProgramDataChecksumErrorCommand)
                        errMessage = "Checksum error";
                    reply = _errorHandler(command, errMessage);
                    break;
                case CommandKind.ProgramDataRetry:
                    var programDataRetry = (ProgramDataRetryCommand)command;
                    reply = _retryHandler(programDataRetry);
                    break;
                case CommandKind.Terminate:
                    var terminate = (TerminateCommand)command;
                    reply = _terminateHandler(terminate);
                    break;
                // Any kind without a case here ends the dispatch with a ProtocolException naming
                // the command through its ToString.
                default:
                    throw new ProtocolException("Unknown command " + command);
            }
        }
    }
}
