namespace LorriVo.Common
{
    /// <summary>
    /// An object whose storage can be pinned: a reference to its first element and the number of
    /// elements the storage holds (which may be more than are in use).
    /// </summary>
    public interface IPinnableReference<T> where T : unmanaged
    {
        ref T GetPinnableReference();

        nuint GetPinnedLength();
    }
}
