namespace FenraFen
{
    public class AudioCutMinigame : MemoryMiniGameBase
    {
    }
}
