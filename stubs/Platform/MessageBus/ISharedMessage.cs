// Stand-in for Valvavan.MessageBus.Interfaces.ISharedMessage, the maker's message bus marker interface
// that the shared messages (003) implement. The bus itself is not part of this repository.
namespace Valvavan.MessageBus.Interfaces
{
    /// <summary> Marks a message that can be sent over the message bus. </summary>
    public interface ISharedMessage
    {
    }
}
