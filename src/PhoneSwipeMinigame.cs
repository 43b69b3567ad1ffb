namespace FenraFen
{
    /// <summary>
    /// Exposes PhoneSwipeMinigameImpl under this name with no added behaviour.
    /// </summary>
    public class PhoneSwipeMinigame : PhoneSwipeMinigameImpl
    {
    }
}
