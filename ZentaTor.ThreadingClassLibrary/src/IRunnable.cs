namespace ZentaTor.ThreadingClassLibrary
{
    /// <summary>
    /// Marks a request that a dispatcher thread takes from a SyncQueue and carries out.
    /// </summary>
    public interface IRunnable
    {
    }
}
