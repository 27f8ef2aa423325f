/*
 * Contract with one parameterless callback, OnDestroyed, that implementers must supply.
 */
namespace GalneRa.Interface
{
    public interface IDestroyPage
    {
        void OnDestroyed();
    }
}
