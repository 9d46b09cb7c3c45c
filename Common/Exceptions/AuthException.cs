/*
 * Defines an exception that carries a message together with the exception that caused it.
 */
using System;

namespace Melravia.PureAccess.ADPod.Common.Exceptions
{
    public class AuthException : Exception
    {
        public AuthException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
