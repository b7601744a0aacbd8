/*
 * Defines ten exception types, one per failure stage of the F-WRITER programming workflow, each
 * carrying only a message passed to the Exception base. ErrorHandler turns their exact runtime
 * type into an error code and a user message.
 */
using System;

namespace F_WRITER_App.Models
{
	public class DeviceNotFoundException : Exception
	{
		public DeviceNotFoundException(string message) : base(message) { }
	}

	public class CommunicationFailException : Exception
	{
		public CommunicationFailException(string message) : base(message) { }
	}

	public class FirmwareException : Exception
	{
		public FirmwareException(string message) : base(message) { }
	}

	/// <summary>
	/// CurrentVccException is shown to the user as a wrongly oriented device in the socket, through
	/// the overcurrent_vcc code.
	/// </summary>
	public class CurrentVccException : Exception
	{
		public CurrentVccException(string message) : base(message) { }
	}

	public class TargetDeviceException : Exception
	{
		public TargetDeviceException(string message) : base(message) { }
	}

	public class BlankSampleException : Exception
	{
		public BlankSampleException(string message) : base(message) { }
	}

	public class CalibrationException : Exception
	{
		public CalibrationException(string message) : base(message) { }
	}

	public class ProgramException : Exception
	{
		public ProgramException(string message) : base(message) { }
	}

	public class ReadNVMException : Exception
	{
		public ReadNVMException(string message) : base(message) { }
	}

	public class VerifyException : Exception
	{
		public VerifyException(string message) : base(message) { }
	}
}
