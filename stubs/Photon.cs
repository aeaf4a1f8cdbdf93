// Stand-in for Photon PUN: one client's view of its room, kept in memory.
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Pun
{
    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();

        public void SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var p in propertiesToSet) CustomProperties[p.Key] = p.Value;
        }
    }

    public static class PhotonNetwork
    {
        /// <summary>
        /// Settable only in this stub; PUN's CurrentRoom and IsMasterClient are read-only.
        /// </summary>
        public static Room CurrentRoom { get; set; }
        public static bool InRoom { get { return CurrentRoom != null; } }
        public static bool IsMasterClient { get; set; }
    }
}
