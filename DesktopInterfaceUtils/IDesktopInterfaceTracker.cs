/*
 * Contract for recording connected desktop interface account names, checking them, and mapping a
 * logon username to its single connected account name.
 */
using System.Collections.Generic;

namespace DesktopInterfaceUtils
{
    public interface IDesktopInterfaceTracker
    {
        void Add(string nt4AccountName);

        void Remove(string nt4AccountName);

        bool Contains(string nt4AccountName);

        IEnumerable<string> GetAll();

        string GetDesktopInterfaceNt4AccountName(string username);

        bool IsDesktopInterfaceConnected(string username);
		
        [System.Obsolete("This is only used for UiProxy.GetAuthenticationToken and is probably a bug,but it was not goal of FSP-1966 to fix or break the Azure functionality,so this has been provided as a way leaving the original logic intact.")]
        string FirstUsername();
    }
}
