/*
 * Thrown for busy or error terminal responses; Handle shows it in a popup.
 */
using System;

namespace LormeDor.Front.DejavooSpinIntegration.Exceptions
{
    public class TransactionException : Exception
    {
        public TransactionException(string message) : base(message)
        {
        }
    }
}
