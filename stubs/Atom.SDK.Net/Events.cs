// Stand-in for the Atom VPN SDK, which no package registry serves (see the README).
// Event arguments the program reads; only the members it uses.
using System;
using Atom.SDK.Core.Enumerations;

namespace Atom.SDK.Core
{
    public class AtomException : Exception
    {
        public AtomException(int errorCode, string errorMessage) : base(errorMessage)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public int ErrorCode { get; }
        public string ErrorMessage { get; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(AtomException exception)
        {
            Exception = exception;
            Message = exception == null ? null : exception.ErrorCode + " " + exception.ErrorMessage;
        }

        public string Message { get; }
        public AtomException Exception { get; }
    }

    public class DialErrorEventArgs : ErrorEventArgs
    {
        public DialErrorEventArgs(AtomException exception) : base(exception)
        {
        }
    }

    public class AtomInitializedEventArgs : EventArgs
    {
        public bool IsInitializedSuccessfully { get; set; }
        public AtomException Exception { get; set; }
    }

    public class ConnectedEventArgs : EventArgs
    {
    }

    public class DisconnectedEventArgs : EventArgs
    {
        public bool Cancelled { get; set; }
    }

    public class StateChangedEventArgs : EventArgs
    {
        public VPNState State { get; set; }
    }
}
