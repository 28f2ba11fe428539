/*
 * Names where an error came from. The temperature view model sets and clears Device.
 */
namespace Dorvevik.Shared.UI
{
    public enum ErrorSource
    {
        None        = 0,
        Device      = 1,
        Event       = 2,
        UI          = 3,
    }
}
