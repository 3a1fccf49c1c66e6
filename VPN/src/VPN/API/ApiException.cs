using System;

namespace VPN.API
{
    /// <summary>
    /// A refusal of the account back end, carrying its error code (such as FreeTrialHasExpired).
    /// </summary>
    public class ApiException : Exception
    {
        public string ErrorCode { get; private set; }

        public ApiException(string errorCode, string message) : base(message ?? errorCode)
        {
            ErrorCode = errorCode;
        }
    }
}
