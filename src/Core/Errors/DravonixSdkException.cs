using System;

namespace Dravonix.Sdk.Core.Errors
{
    /// <summary>An SDK failure with a machine-readable code such as "INVALID_REQUEST".</summary>
    public sealed class DravonixSdkException : Exception
    {
        /// <summary>Creates the exception with its code and message.</summary>
        public DravonixSdkException(string code, string message)
            : base(message)
        {
            Code = code;
        }

        /// <summary>The machine-readable error code.</summary>
        public string Code { get; }
    }
}
