// Stands in for the game's surface references of a body: its biomes (by id, as the biome maps
// give them) and its named landmarks such as launch pads.
using System.Collections.Generic;
using System.Linq;

namespace KSA
{
    /// <summary>
    /// A biome of a body.
    /// </summary>
    public class BiomeEntry
    {
        internal BiomeEntry (string key)
        {
            Key = key;
        }

        public string Key { get; }
    }

    /// <summary>
    /// The biomes of a body; a biome's id is its index.
    /// </summary>
    public class BiomesReference
    {
        readonly BiomeEntry [] biomes;

        public BiomesReference (params string [] keys)
        {
            biomes = keys.Select (key => new BiomeEntry (key)).ToArray ();
        }

        public IEnumerable<BiomeEntry> Biomes => biomes;

        /// <summary>
        /// The key of the biome with an id; null for an unknown id.
        /// </summary>
        public string TryGetBiomeAlias (int id) => id >= 0 && id < biomes.Length ? biomes [id].Key : null;
    }

    /// <summary>
    /// A named place on a body.
    /// </summary>
    public class LandmarkReference
    {
        public LandmarkReference (string key, bool isLaunchPad)
        {
            Key = key;
            IsLaunchPad = isLaunchPad;
        }

        public string Key { get; }

        public bool IsLaunchPad { get; }
    }
}
