/*
 * Exception type for OPOS errors, with the three usual exception constructors.
 */
using System;

namespace HardwareConnector.OPOSCashDrawer
{
	internal class OPOSErrorException : Exception
	{
		public OPOSErrorException()
		{
		}

		public OPOSErrorException(string message)
		: base(message)
	{
	}

	public OPOSErrorException(string message, Exception inner)
		: base(message, inner)
	{
	}
}
}
