/*
 * Reasons a platform retrieval can report, with None meaning no error.
 */
namespace UiPath.Connected.Updater.Core.Platform;

public enum PlatformRetrievalError { None, SignatureValidationFailed, Other, AlreadyUpToDate, PolicyCapped }
