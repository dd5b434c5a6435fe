// Stand-in for System.Configuration.Install.Installer, which .NET 10 does not have:
// the three virtual methods that an installer class overrides, doing nothing by themselves.
using System.Collections;

namespace System.Configuration.Install
{
    public class Installer
    {
        public virtual void Commit(IDictionary savedState)
        {
        }

        public virtual void Rollback(IDictionary savedState)
        {
        }

        public virtual void Uninstall(IDictionary savedState)
        {
        }
    }
}
