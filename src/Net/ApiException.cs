/*
 * Represents an error reported by the server, with a code that is also the exception message, the
 * HTTP status and an optional reason.
 */
using System;

namespace CybeRio.Net
{
    /// <summary>Sunucudan dönen anlamlı hata (HTTP durum koduyla birlikte).</summary>
    public sealed class ApiException : Exception
    {
        public string Code { get; }
        public string? Reason { get; }
        public int Status { get; }
        public ApiException(string code, int status, string? reason = null) : base(code)
        {
            Code = code; Status = status; Reason = reason;
        }
        /// <summary>
        /// Either the code or status 410 alone marks it closed.
        /// </summary>
        public bool IsClosed => Code == "closed" || Status == 410;
    }
}
