using System;

namespace UiPath.Connected.Package.Api.JsonSigning.Validation;

[Flags]
public enum CertificateValidationOptions
{
    /// <summary>
    ///  No validation.
    /// </summary>
    None = 0,
    /// <summary>
    /// Validate certificate chain and X509 parameters.
    /// </summary>
    ValidateChain = 1 << 0,
    /// <summary>
    /// Validate that signing was performed with certificate valid.
    /// </summary>
    ValidateSigningTime = 1 << 1, // 2
    /// <summary>
    /// Validate Subject Distinguish name.
    /// </summary>
    ValidateSubject = 1 << 2, // 4
    /// <summary>
    /// Validate everything.
    /// </summary>
    All = ~0
}
