/*
 * Checks the views around the flow: the settings sliders on SimpleAudioManager, the narrator
 * subtitle in text and voice modes while Flow.Say runs, the FadeView fade on starting and
 * quitting, and the MemoryBorderView bars. Coroutines are started with Session.Start so that the
 * test can poll for their end.
 */
using FenraFen;
using UnityEngine;
using Xunit;

public class ViewTests
{
    /// <summary>
    /// The escaped \\n keeps the backslash-n sequences in the expected text, which is how the show
    /// output prints the subtitle on one line.
    /// </summary>
    const string Text1End = "Имя стало слабее.\\nПамять ещё держится.\\n\\nПока держится.";

    static float FadeAlpha => Session.Get<FadeView>().fadeImage.color.a;

    /// <summary>The share of the screen the border leaves open, read off its top bar.</summary>
    static float BorderOpen => 1f - 2f * (1f - Session.Get<MemoryBorderView>().topBar.rectTransform.anchorMin.y);

    [Fact]
    public void SettingsSlidersSetTheThreeVolumes()
    {
        using var s = new Session();
        var audio = Session.Get<SimpleAudioManager>();
        // Names that contain spaces are quoted; the master slider also sets AudioListener.volume.
        s.Run("click SettingsButton", "slider \"Общий звукSlider\" 0.3", "slider SFXSlider 0.4", "slider Фон/эмбиентSlider 0.5");
        Assert.Equal(0.3f, audio.masterVolume);
        Assert.Equal(0.3f, AudioListener.volume);
        Assert.Equal(0.4f, audio.sfxVolume);
        Assert.Equal(0.5f, audio.ambientVolume);
    }

    [Fact]
    public void TextModeShowsTheLineWhileSayPlaysAndHidesItAfter()
    {
        using var s = new Session();
        // Say lasts one second, so it is not done at 0.9 s but is done by 1.1 s.
        var done = s.Start(Session.Flow.Say("text1_end", 1f));
        Assert.Contains("Subtitle \"" + Text1End + "\"", s.Show());
        s.Run("wait 0.9");
        Assert.False(done());
        s.Run("wait 0.2");
        Assert.True(done());
        Assert.DoesNotContain("Subtitle", s.Show());
    }

    [Fact]
    public void VoiceModeShowsNothingAndSayStillWaits()
    {
        using var s = new Session();
        Session.Get<NarratorView>().SetTextMode(false);
        var done = s.Start(Session.Flow.Say("text1_end", 1f));
        Assert.DoesNotContain("Subtitle", s.Show());
        s.Run("wait 0.9");
        Assert.False(done());
        s.Run("wait 0.2");
        Assert.True(done());
    }

    [Fact]
    public void StartingFadesToBlackAndBackBeforeTheIntroWithTheBorderOpen()
    {
        using var s = new Session();
        s.StartGame();
        // The fade reaches black within 0.3 s and clears within a further 0.6 s.
        s.WaitFor(() => FadeAlpha == 1f, 0.3f);
        s.WaitFor(() => FadeAlpha == 0f, 0.6f);
        Assert.Equal(1f, BorderOpen);
        // The intro line (1.6 s) is still to come before the first step.
        Assert.Null(s.Find("Text1"));

        // Quitting from the exit dialog leaves the fade clear and the border fully open.
        s.Run("wait 5", "key escape", "show", "click YesButton");
        Assert.Equal(0f, FadeAlpha);
        Assert.Equal(1f, BorderOpen);
        Assert.NotNull(s.Find("MainMenu"));
    }

    [Fact]
    public void BorderBarsCoverHalfTheClosedShareOnEachSide()
    {
        using var s = new Session();
        var border = Session.Get<MemoryBorderView>();
        // With an open share of 0.6, the closed 0.4 is split as 0.2 per side: the bottom bar ends
        // at 0.2, the left bar at 0.2, and the right bar starts at 0.8. The top bar's anchorMin.y
        // of 0.8 gives BorderOpen = 1 - 2 × 0.2 = 0.6.
        s.Start(border.AnimateTo(0.6f, 0.5f));
        s.Run("wait 0.6");
        Assert.Equal(0.2f, border.bottomBar.rectTransform.anchorMax.y, 4);
        Assert.Equal(0.2f, border.leftBar.rectTransform.anchorMax.x, 4);
        Assert.Equal(0.8f, border.rightBar.rectTransform.anchorMin.x, 4);
        Assert.Equal(0.6f, BorderOpen, 4);
    }
}
