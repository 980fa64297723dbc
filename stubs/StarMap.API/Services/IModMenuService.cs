// Stands in for the mod loader's (StarMap) menu service, through which a mod adds items to the
// game's mod menu.
using System;

namespace StarMap.API.Services
{
    /// <summary>
    /// The game's mod menu.
    /// </summary>
    public interface IModMenuService
    {
        /// <summary>
        /// Adds an item to the mod menu; picking it runs <paramref name="onSelected"/>.
        /// </summary>
        void AddModMenuItem (string label, Action onSelected);
    }
}
