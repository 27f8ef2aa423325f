/*
 * Contract with one parameterless callback, OnActivated, that implementers must supply.
 */
namespace GalneRa.Interface
{
    public interface IActivatablePage
    {
        void OnActivated();
    }
}
