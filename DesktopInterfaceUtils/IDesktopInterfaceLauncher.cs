/*
 * Contract for launching desktop interfaces in user sessions and running a periodic checker.
 */
using System.Threading.Tasks;

namespace DesktopInterfaceUtils
{
    public interface IDesktopInterfaceLauncher
    {
        Task LaunchDesktopInterfaces(string executablePath = null, bool killItFirst = false);
        bool StartChecker(string path);
        void StopChecker();
    }
}
