/*
 * Tracks which desktop interface account names are connected, using two case-insensitive
 * concurrent maps. The first is a flat set of full account names for direct lookups. The second
 * maps the short logon name, taken after the last backslash, to the full names seen for it. Add
 * and Remove update both maps. Each per-user HashSet is locked while it changes or is counted, so
 * concurrent callers for the same user do not corrupt it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace DesktopInterfaceUtils
{
    public class DesktopInterfaceTracker : IDesktopInterfaceTracker
    {
        /// <summary>
        /// Used as a set keyed by the full account name; the bool value is never read.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> connectedDesktopInterfaceIds = new ConcurrentDictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Keyed by the short username. An entry stays in the map after its last name is removed,
        /// holding an empty set.
        /// </summary>
        private readonly ConcurrentDictionary<string, HashSet<string>> userDesktopInterfaceIdsForUsername = new ConcurrentDictionary<string, HashSet<string>>(StringComparer.InvariantCultureIgnoreCase);

        public void Add(string nt4AccountName)
        {
            // A duplicate Add changes nothing in either map.
            connectedDesktopInterfaceIds.TryAdd(nt4AccountName, true);
            // An unknown user gets a new set holding the single name. Otherwise the existing set
            // is changed in place under its own lock, so the same set instance stays in the map.
            userDesktopInterfaceIdsForUsername.AddOrUpdate(GetUsername(nt4AccountName), new HashSet<string>(StringComparer.InvariantCultureIgnoreCase) { nt4AccountName },(username, uiIds) =>
            {
                // ReSharper disable once InconsistentlySynchronizedField
                lock (uiIds)
                {
                    uiIds.Add(nt4AccountName);
                    return uiIds;
                }
            });
        }

        public void Remove(string nt4AccountName)
        {
            connectedDesktopInterfaceIds.TryRemove(nt4AccountName, out _);
            // For an unknown user an empty set is stored, so afterwards the user is known but has
            // no active name. For a known user the name is dropped under the set's lock.
            userDesktopInterfaceIdsForUsername.AddOrUpdate(GetUsername(nt4AccountName), new HashSet<string>(StringComparer.InvariantCultureIgnoreCase), (username, uiIds) =>
            {
                // ReSharper disable once InconsistentlySynchronizedField
                lock (uiIds)
                {
                    uiIds.Remove(nt4AccountName);
                    return uiIds;
                }
            });
        }

        public bool Contains(string nt4AccountName)
        {
            return connectedDesktopInterfaceIds.TryGetValue(nt4AccountName, out _);
        }

        public IEnumerable<string> GetAll()
        {
            return connectedDesktopInterfaceIds.Keys.ToList();
        }

        public string GetDesktopInterfaceNt4AccountName(string username)
        {
            if (!userDesktopInterfaceIdsForUsername.TryGetValue(username, out var uis))
                throw new InvalidOperationException($@"Could not get DesktopInterface ID for logon username [{username}], because the logon name is unknown.");

            // ReSharper disable once LockRecursivePaths
            lock (uis)
            {
                if(uis.Count==0)
                    throw new InvalidOperationException($@"Could not get DesktopInterface ID for logon username [{username}], because there is no active ID registered.");
                if(uis.Count>1)
                    throw new InvalidOperationException($@"Could not get DesktopInterface ID for logon username [{username}], because there are multiple active IDs [{string.Join(",",uis)}].");
                return uis.Single();
            }
        }

        public bool IsDesktopInterfaceConnected(string username)
        {
            userDesktopInterfaceIdsForUsername.TryGetValue(username, out var uis);
            // A missing entry and an entry whose set has become empty both count as not connected.
            return uis != null && uis.Count > 0;
        }

        public string FirstUsername()
        {
            // First throws InvalidOperationException when no user has a non-empty set. With
            // several such users, the pick depends on the dictionary's enumeration order.
            return userDesktopInterfaceIdsForUsername.First(keyValue => keyValue.Value.Count > 0).Key;
        }

        private static string GetUsername(string nt4AccountName)
        {
            return nt4AccountName.Substring(nt4AccountName.LastIndexOf("\\", StringComparison.InvariantCultureIgnoreCase) + 1);
        }
    }
}
