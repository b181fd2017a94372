// Stand-in for the ASCOM Platform's exceptions, written from the driver's calls; no registry
// serves the platform.
using System;

namespace ASCOM
{
    public class InvalidValueException : Exception
    {
        public InvalidValueException(string member, string value, string range)
            : base(member + " - '" + value + "' is an invalid value. The valid range is: " + range + ".") { }
    }

    public class NotConnectedException : Exception
    {
        public NotConnectedException(string message) : base(message + " - the device is not connected.") { }
    }

    public class MethodNotImplementedException : Exception
    {
        public MethodNotImplementedException(string member) : base(member + " is not implemented in this driver.") { }
    }
}
