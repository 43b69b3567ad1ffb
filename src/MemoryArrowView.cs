namespace FenraFen
{
    /// <summary>
    /// Exposes MemoryArrowViewImpl under this name with no added behaviour.
    /// </summary>
    public class MemoryArrowView : MemoryArrowViewImpl
    {
    }
}
