using System;

namespace UiPath.Connected.Package.Api.JsonSigning.Validation
{
    /// <summary>
    /// Specifies options to control the behavior of certificate validation.
    /// </summary>
    [Flags]
    public enum CertificateValidationOptions
    {
        /// <summary>
        /// No validation is performed.
        /// </summary>
        None = 0,

        /// <summary>
        /// Validates that the certificate chain is valid.
        /// </summary>
        ValidateChain = 1 << 0,

        /// <summary>
        /// Validates that the signing time falls within the certificate's validity period.
        /// </summary>
        ValidateSigningTime = 1 << 1,

        /// <summary>
        /// Validates that the certificate subject matches an expected value.
        /// </summary>
        ValidateSubject = 1 << 2,

        /// <summary>
        /// Performs all available certificate validation checks.
        /// </summary>
        All = ~None
    }
}
