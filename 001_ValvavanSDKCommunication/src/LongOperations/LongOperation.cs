namespace Valvavan.SDK.Communication.LongOperations
{
    /// <summary>
    /// Progress (0 to 100) of an operation that runs for a long time, such as a firmware update.
    /// </summary>
    public class LongOperation
    {
        public int Id { get; }

        public bool IsRunning { get; private set; }

        public double Progress { get; set; }

        public LongOperation(int id)
        {
            Id = id;
        }

        public void Start()
        {
            IsRunning = true;
        }

        public void Done()
        {
            IsRunning = false;
        }
    }
}
