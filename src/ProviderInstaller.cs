/*
 * Registers CaoManagedProvController as a provider when an installation commits, and removes that
 * registration on rollback or uninstall.
 */
using System.Collections;
using System.ComponentModel;

namespace CaoProv.Amazon.AWSIoT
{

    /// <summary>
    /// インストール時にはプロバイダの登録が。アンインストール時には削除が行われます
    /// </summary>
    [RunInstaller(true)]
    public class ProviderInstaller : System.Configuration.Install.Installer
    {
        // Overrides Commit
        public override void Commit(IDictionary stateSaver)
        {
            // Commit runs only after every install step succeeded, so a failed install leaves no
            // registration.
            CaoManagedProvController.RegisterFunction(typeof(CaoManagedProvController));
        }

        // Overrides Rollback
        public override void Rollback(IDictionary savedState)
        {
            // Rollback and Uninstall both unregister the same type that Commit registers.
            CaoManagedProvController.UnregisterFunction(typeof(CaoManagedProvController));
        }

        // Overrides Uninstall
        public override void Uninstall(IDictionary savedState)
        {
            CaoManagedProvController.UnregisterFunction(typeof(CaoManagedProvController));
        }
    }
}
