// Stand-in for Windows.Foundation.TypedEventHandler (WinRT), the delegate type of the Windows.Devices events.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
