/*
 * Supplies the pipe names that a client or server connects to, and picks them by platform. On
 * macOS both names are fixed strings, and the service name is an absolute path. On other platforms
 * the user-mode name embeds the current process's session id, so each session gets its own pipe,
 * and the service-mode name is a single machine-wide name.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace UiPath.Updater.Communication;


public class PipeNameManager : UiPath.Connected.Updater.Communication.IPipeNameManager
{
    public string ZeusZeusUserMode
    {
        get
        {
            if(RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return MAC_USER_PIPE;
            }
            // For session 2, for example, this yields "zeus_zeus_session_2".
            return string.Format(ZEUS_ZEUS_USER_PIPE_FORMAT, Process.GetCurrentProcess().SessionId);
        }
    }

    public string ZeusZeusServiceMode
    {
        get
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return MAC_SERVICE_PIPE;
            }
            else
            {
                return $"{ZEUS_SERVICE_MACHINE}";
            }
        }
    }

    private const string ZEUS_ZEUS_USER_PIPE_FORMAT = "zeus_zeus_session_{0}";
    private const string ZEUS_SERVICE_MACHINE = "zeus_service_server";
    private const string MAC_USER_PIPE = "zeus_zeus_user_server";
    private const string MAC_SERVICE_DIR = "/var/run/uipath";
    private const string MAC_SERVICE_PIPE = "/var/run/uipath/zeus_service_server";
}
