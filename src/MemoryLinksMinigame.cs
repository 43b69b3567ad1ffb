namespace FenraFen
{
    public class MemoryLinksMinigame : MemoryMiniGameBase
    {
    }
}
