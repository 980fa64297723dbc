// Stands in for the game's viewport interface (KSA.IViewport), passed to the windows that the
// game's GUI pass draws.
namespace KSA
{
    public interface IViewport
    {
    }
}
