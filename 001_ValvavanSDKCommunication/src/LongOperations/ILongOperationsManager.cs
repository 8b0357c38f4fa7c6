/*
 * Creates long operations, finds them again by int id, and shuts them all down.
 */
namespace Valvavan.SDK.Communication.LongOperations
{
    public interface ILongOperationsManager
    {
        LongOperation Create();
        LongOperation Get(int id);

        void Shutdown();
    }
}
