// Stands in for the mod loader's (StarMap) attributes, which mark a mod's entry class and the
// methods the loader calls on it.
using System;

namespace StarMap.API
{
    /// <summary>
    /// Marks the class that the loader constructs for a mod.
    /// </summary>
    [AttributeUsage (AttributeTargets.Class)]
    public sealed class StarMapModAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks the method that the loader calls once, when all mods have been loaded.
    /// </summary>
    [AttributeUsage (AttributeTargets.Method)]
    public sealed class StarMapAllModsLoadedAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks the method that the loader calls each frame inside the GUI frame, before the game's
    /// GUI pass, with the frame's time step.
    /// </summary>
    [AttributeUsage (AttributeTargets.Method)]
    public sealed class StarMapBeforeGuiAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks the method that the loader calls after each frame, with the player time and its step.
    /// </summary>
    [AttributeUsage (AttributeTargets.Method)]
    public sealed class StarMapAfterOnFrameAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks the method that the loader calls when the mod is unloaded.
    /// </summary>
    [AttributeUsage (AttributeTargets.Method)]
    public sealed class StarMapUnloadAttribute : Attribute
    {
    }
}
