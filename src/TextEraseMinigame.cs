namespace FenraFen
{
    public class TextEraseMinigame : MemoryMiniGameBase
    {
        public TextEraseVariant variant;
    }
}
