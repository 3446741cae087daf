// Stand-in for the game's script hook API: the game's name hash (Jenkins one-at-a-time over the
// lower-cased text), which also remembers each name it hashed so the host can print it.
using System.Collections.Generic;

namespace GTA {
    public static class StringHash {
        private static readonly Dictionary<uint, string> Names = new Dictionary<uint, string>();

        public static uint AtStringHash(string input, uint seed) {
            uint hash = seed;
            foreach (char c in input.ToLowerInvariant()) {
                hash += (byte)c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            Names[hash] = input;
            return hash;
        }

        /// <summary>The name that gave this hash, or null when none was hashed here.</summary>
        public static string NameOf(int hash) {
            string name;
            return Names.TryGetValue((uint)hash, out name) ? name : null;
        }
    }
}
