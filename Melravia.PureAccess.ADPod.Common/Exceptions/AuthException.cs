using System;

namespace Melravia.PureAccess.ADPod.Common.Exceptions
{
    /// <summary>
    /// Raised when a Pure Access call is refused, keeping the response error as the inner
    /// exception.
    /// </summary>
    public class AuthException : Exception
    {
        public AuthException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
