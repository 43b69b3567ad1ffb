/*
 * Drives the audio-cut minigame through a Session by clicking named objects and waiting game time,
 * then checks the results. Screen positions of the progress line against the segments show
 * playback. The narrator subtitle, NextButton and Completions show when cutting is done, and they
 * also show that a second Begin starts the step over.
 */
using FenraFen;
using UnityEngine;
using Xunit;

public class AudioCutTests
{
    /// <summary>
    /// Takes the point at fraction fx across the rect's width, at local y 0, and maps it to screen
    /// space. fx 0 is the left edge, 0.5 the centre and 1 the right edge.
    /// </summary>
    static float ScreenX(Session s, string name, float fx = 0.5f)
    {
        RectTransform rt = s.Find(name).GetComponent<RectTransform>();
        return rt.LocalToScreen(new Vector2(rt.rect.xMin + rt.rect.width * fx, 0f)).x;
    }

    /// <summary>
    /// Starts the step and lets one second of game time pass before the clicks below.
    /// </summary>
    static AudioCutMinigame Begin(Session s)
    {
        var step = s.StartStep<AudioCutMinigame>();
        s.Run("wait 1");
        return step;
    }

    static void CutVoice(Session s) => s.Run("click Segment1", "click Segment3", "click Segment5", "click Segment7");

    [Fact]
    public void PlayMovesTheProgressLineAcross()
    {
        using var s = new Session();
        Begin(s);
        float start = ScreenX(s, "ProgressLine");
        // Before play, the line must sit at or to the left of Segment1's left edge.
        Assert.True(start <= ScreenX(s, "Segment1", 0f));
        s.Run("click PlayButton", "wait 1.5");
        float middle = ScreenX(s, "ProgressLine");
        // After 1.5 s of play, the line is past Segment3's centre but short of Segment6's centre.
        // After a further 2 s, it reaches Segment8's right edge.
        Assert.True(middle > ScreenX(s, "Segment3") && middle < ScreenX(s, "Segment6"));
        s.Run("wait 2");
        Assert.True(ScreenX(s, "ProgressLine") >= ScreenX(s, "Segment8", 1f));
    }

    [Fact]
    public void CuttingTheFourVoiceSegmentsBringsAudioEndAndNextWhilePlainOnesStay()
    {
        using var s = new Session();
        // The line is added before Begin, so the step has text to show under the audio_end key.
        Session.Get<NarratorView>().lines.Add(new NarratorView.NarratorLine("audio_end", "Голос стёрт."));
        Begin(s);
        // Clicking even segments must leave them in place, as the loop at the end checks.
        s.Run("click Segment2", "click Segment8");
        s.Run("click Segment1", "click Segment3", "click Segment5");
        Assert.Null(s.Find("Segment1"));
        Assert.Null(s.Find("NextButton"));
        s.Run("click Segment7");
        Assert.Contains("Subtitle \"Голос стёрт.\"", s.Show());
        s.Run("wait 1.5");
        // The appended newline means that "[interactable]" must be the last thing on NextButton's
        // line.
        Assert.Contains("NextButton [interactable]\n", s.Show() + "\n");
        Assert.Contains("Text \"Далее  →\"", s.Show());
        for (int i = 2; i <= 8; i += 2) Assert.NotNull(s.Find("Segment" + i));

        // The second click on NextButton must not count a second completion.
        s.Run("click NextButton", "click NextButton");
        Assert.Equal(1, s.Completions);
    }

    [Fact]
    public void BeginAgainResetsAnEarlierRun()
    {
        using var s = new Session();
        var step = Begin(s);
        CutVoice(s);
        s.Run("click PlayButton", "wait 1.5", "click NextButton");

        step.Begin();
        s.Run("show");
        // Right after the second Begin, the panel is absent until a second passes. After that
        // exactly one panel is shown, since the number of pieces the split gives minus one counts
        // how often the name occurs.
        Assert.Null(s.Find("VoiceMessagePanel"));
        s.Run("wait 1");
        Assert.Equal(1, s.Show().Split("VoiceMessagePanel").Length - 1);
        Assert.NotNull(s.Find("Segment1"));
        Assert.Null(s.Find("NextButton"));
        Assert.True(ScreenX(s, "ProgressLine") <= ScreenX(s, "Segment1", 0f));
        CutVoice(s);
        s.Run("wait 1.5", "click NextButton");
        Assert.Equal(2, s.Completions);
    }
}
