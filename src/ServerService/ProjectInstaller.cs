/*
 * Registers the designer-built service and process installers when the assembly is installed; the
 * after-install handler has no body.
 */
using System.Configuration.Install;

namespace ServerService
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
        }
    }
}
