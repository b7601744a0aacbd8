/*
 * Translates exceptions from the programming workflow into error codes, then into user-facing
 * messages with E-numbers, in two steps: GetErrorCode first, then GetErrorMessage on its result.
 * Both lookups use fixed dictionaries that are built once, when the class is first used. For input
 * they don't map, both return a default instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace F_WRITER_App.Models
{
	internal static class ErrorHandler
	{
		/// <summary>
		/// Several exceptions share a code: FirmwareException reads as a missing writer.
		/// </summary>
		private static readonly Dictionary<Type, G9P21.errorcode> ExceptionErrorMap = new()
		{
			{ typeof(DeviceNotFoundException), G9P21.errorcode.notfound_fwriter },
			{ typeof(CommunicationFailException), G9P21.errorcode.fail_communication },
			{ typeof(FirmwareException), G9P21.errorcode.notfound_fwriter },
			{ typeof(CurrentVccException), G9P21.errorcode.overcurrent_vcc },
			{ typeof(TargetDeviceException), G9P21.errorcode.not_targetdevice },
			{ typeof(BlankSampleException), G9P21.errorcode.not_blanksample },
			{ typeof(CalibrationException), G9P21.errorcode.cannot_calibration },
			{ typeof(ProgramException), G9P21.errorcode.cannot_program },
			{ typeof(ReadNVMException), G9P21.errorcode.cannot_readnvm },
			{ typeof(VerifyException), G9P21.errorcode.mismatch_verify }
		};

		/// <summary>
		/// Every code that GetErrorCode can return, including its cannot_program fallback, has an
		/// entry here. The generic text in GetErrorMessage is reached only for other codes.
		/// </summary>
		private static readonly Dictionary<G9P21.errorcode, string> ErrorMessages = new()
		{
			{ G9P21.errorcode.notfound_fwriter, "E3001: F-WRITER is not connected. Please check the USB connection." },
			{ G9P21.errorcode.fail_communication, "E3002: Failed to communicate with F-WRITER. Please restart “Program”." },
			{ G9P21.errorcode.overcurrent_vcc, "E4001: Incorrect orientation of the target device detected. Please check the insertion direction in the socket." },
			{ G9P21.errorcode.not_targetdevice, "E4002: The selected device type does not match the target device. Please check that the device inserted in the socket is correct." },
			{ G9P21.errorcode.cannot_readnvm, "E4003: Failed to read memory. Please restart “Program” again." },
			{ G9P21.errorcode.not_blanksample, "E4004: Cannot write to this target device (already programmed). Please insert an unprogrammed target device into the socket." },
			{ G9P21.errorcode.cannot_calibration, "E4005: Calibration error detected. Reinsert the target device and try again." },
			{ G9P21.errorcode.cannot_program, "E4006: Failed to write to the target device. Please insert an unprogrammed target device into the socket." },
			{ G9P21.errorcode.mismatch_verify, "E4007: Verification error detected in the written data. The affected device may not function correctly." }
		};

		/// <summary>
		/// The lookup matches the exact runtime type, so a derived exception or an unrelated one
		/// such as IOException gets cannot_program, which then reads as E4006. A null ex throws
		/// NullReferenceException at GetType.
		/// </summary>
		public static G9P21.errorcode GetErrorCode(Exception ex)
		{
			return ExceptionErrorMap.TryGetValue(ex.GetType(), out var code) ? code : G9P21.errorcode.cannot_program;
		}

		public static string GetErrorMessage(G9P21.errorcode code)
		{
			// Example: a CalibrationException gives cannot_calibration, which returns the E4005
			// text here.
			return ErrorMessages.TryGetValue(code, out var message) ? message : "An unexpected error occurred.";
		}
	}
}
