using System;
using System.Windows;

namespace UiPath.Connected.InstallDiagnostics
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            ProcessMitigations.EnableRedirectionGuard();
            base.OnStartup(e);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "11.0.0.0")]
        public void InitializeComponent()
        {
            StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
        }

        [System.STAThread]
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "11.0.0.0")]
        public static void Main()
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
