namespace PELDEBEX.Utils.Common
{
    /// <summary>
    /// Something that does its pending work when Run is called.
    /// </summary>
    public interface IBufferedEventTarget
    {
        void Run();
    }
}
