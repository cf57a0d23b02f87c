/*
 * Thrown by SpinClient when the terminal status cannot be read or is not Online; Handle shows its
 * message in a popup.
 */
using System;

namespace LormeDor.Front.DejavooSpinIntegration.Exceptions
{
    public class TerminalStatusException : Exception
    {
        public TerminalStatusException(string message) : base(message)
        {
        }

        public TerminalStatusException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
