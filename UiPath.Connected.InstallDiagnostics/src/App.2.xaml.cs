using System.Windows;

namespace UiPath.Connected.InstallDiagnostics
{
    public partial class App : Application
    {
    }
}
