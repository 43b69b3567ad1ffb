namespace FenraFen
{
    public class PhotoTearMinigame : MemoryMiniGameBase
    {
        public PhotoTearVariant variant;
    }
}
