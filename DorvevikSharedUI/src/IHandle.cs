/*
 * Lets a class receive one message type. TempDeviceViewModel uses it to take TempConvertEvent.
 */
namespace Dorvevik.Shared.UI
{
    public interface IHandle<TMessage>
    {
        void Handle(TMessage message);
    }
}
