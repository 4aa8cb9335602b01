// Stand-in for the ASCOM Platform (namespace ASCOM): the exceptions that a driver raises to its
// client. Each message says what the constructor was given.
using System;

namespace ASCOM
{
    public class ActionNotImplementedException : Exception
    {
        public ActionNotImplementedException(string message) : base(message) { }
    }

    public class MethodNotImplementedException : Exception
    {
        public MethodNotImplementedException(string method)
            : base("Method " + method + " is not implemented in this driver.") { }
    }

    public class PropertyNotImplementedException : Exception
    {
        public PropertyNotImplementedException(string property, bool accessorSet)
            : base("Property " + property + (accessorSet ? " write" : " read") + " is not implemented in this driver.") { }
    }

    public class InvalidOperationException : Exception
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class InvalidValueException : Exception
    {
        public InvalidValueException(string property, string value, string range)
            : base(property + ": '" + value + "' is an invalid value. The valid range is: " + range + ".") { }
    }

    public class NotConnectedException : Exception
    {
        public NotConnectedException(string message) : base(message) { }
    }
}
