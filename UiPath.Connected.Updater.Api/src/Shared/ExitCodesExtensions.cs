/*
 * Classifies exit codes: exactly four ExitCodes values count as errors, and every other value,
 * including any not listed, reports false.
 */
namespace UiPath.Connected.Updater.Shared
{
    public static class ExitCodesExtensions
    {
        public static bool IsError(this ExitCodes code)
        {
            switch (code)
            {
                case ExitCodes.ERROR: return true;
                case ExitCodes.ERROR_WINDOWS_SERVICE_NOT_RUNNING: return true;
                case ExitCodes.STATUS_ERROR: return true;
                case ExitCodes.STATUS_SIGNATURE_VALIDATION_FAILED: return true;

                default: return false;
            }
        }
    }
}
