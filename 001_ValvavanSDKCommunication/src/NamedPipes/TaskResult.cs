namespace Valvavan.SDK.Communication.NamedPipes
{
    public class TaskResult
    {
    }
}
