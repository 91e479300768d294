using System;
using System.Security.Cryptography;
using System.Text;

namespace Tellatia.Economy
{
    /// <summary>Container ids that can be worked out without asking anyone, so a grant to a stranger's container needs no call before it.</summary>
    public static class EconomyIds
    {
        /// <summary>Everything <paramref name="player"/> carries themselves.</summary>
        public static ContainerId PlayerInventory(PlayerKey player)
        {
            // The id comes from the key's text alone, so every process works out the same id for
            // the same player.
            return new ContainerId(Hash("tellatia/inventory/" + player.Value));
        }

        /// <summary>Somewhere in a container worth naming, named.</summary>
        public static ContainerId Compartment(ContainerId first, string compartmentName)
        {
            // The parent id is written as sixteen fixed hex digits, so the same parent always
            // hashes the same way.
            return new ContainerId(Hash(string.Format("tellatia/compartment/{0:x16}/{1}", first.Value, compartmentName)));
        }

        /// <summary>A world place's floor, so it need not wait for someone to walk up to one.</summary>
        public static ContainerId LocationContainer(string locationId, string markerId)
        {
            return new ContainerId(Hash("tellatia/location-container/" + locationId + "/" + markerId));
        }

        /// <summary>A fabricator's hopper or output, kept apart for whoever uses it.</summary>
        public static ContainerId Fabricator(string fabricatorId, PlayerKey user, string part)
        {
            // Each user gets a separate container at the same fabricator part.
            return new ContainerId(Hash("tellatia/fabricator/" + fabricatorId + "/" + user.Value + "/" + part));
        }

        /// <summary>One containing nothing, for somewhere to put something back at once.</summary>
        public static ContainerId NewRandom()
        {
            // This draws again until the value is nonzero, so None is never returned.
            var bytes = new byte[8];
            using (var r = RandomNumberGenerator.Create())
                for (;;)
                {
                    r.GetBytes(bytes);
                    var a = BitConverter.ToUInt64(bytes, 0);
                    if (a != 0) return new ContainerId(a);
                }
        }

        private static ulong Hash(string text)
        {
            using (var s = SHA256.Create())
            {
                // The first eight digest bytes are read in the platform's byte order.
                var h = BitConverter.ToUInt64(s.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")), 0);
                // Zero is mapped to 1 so a hashed id never equals None.
                return h == 0 ? 1UL : h;
            }
        }
    }
}
