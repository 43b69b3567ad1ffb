/*
 * Tests the photo step in both variants: First, where five pieces are torn off by long drags, and
 * Second, where a shadow overlay is rubbed away. Each tear raises the memory filter alpha stored
 * on GameFlowController by 0.1, and the MemoryFilter image shows the same value. Second starts
 * from whatever alpha is already stored. The last test reuses one step instance across both
 * variants to check that Begin clears the objects left by the previous variant.
 */
using System;
using FenraFen;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PhotoTests
{
    /// <summary>
    /// The 4x4 sprite is used only as a distinct reference for Assert.Same.
    /// </summary>
    static Sprite NewSprite() => Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.one * 0.5f);

    static float FilterAlpha(Session s) => s.Find("MemoryFilter").GetComponent<Image>().color.a;

    [Fact]
    public void Photo1LongDragsTearEachPieceDeepeningTheFilterAndTheFifthCompletes()
    {
        using var s = new Session();
        Sprite neutral = NewSprite(), sad = NewSprite();
        Session.Flow.photo1NeutralSprite = neutral;
        Session.Flow.photo1SadSprite = sad;
        s.StartStep<PhotoTearMinigame>(p => p.variant = PhotoTearVariant.First);
        s.WaitFor(() => s.Find("Piece5") != null);
        Assert.Equal(0f, FilterAlpha(s));
        Assert.NotNull(s.Find("FallbackPhotoText"));

        RectTransform piece1 = s.Find("Piece1").GetComponent<RectTransform>();
        Vector2 rest = piece1.anchoredPosition;
        // A drag to 1.5 widths is too short to tear: the piece stays, returns to its rest
        // position, and the filter stays at 0.
        s.Run("drag Piece1 0.5 0.5 1.5 0.5");
        Assert.NotNull(s.Find("Piece1"));
        Assert.Equal(rest, piece1.anchoredPosition);
        Assert.Equal(0f, Session.Flow.GetPhotoMemoryFilterAlpha());

        for (int i = 1; i <= 5; i++)
        {
            // A drag to three widths tears the piece. After i tears the filter is 0.1 times i, for
            // example 0.3 after the third, and the photo keeps the neutral sprite until the fifth
            // tear switches it to the sad one.
            s.Run($"drag Piece{i} 0.5 0.5 3 0.5");
            Assert.Null(s.Find($"Piece{i}"));
            Assert.Equal(0.1f * i, Session.Flow.GetPhotoMemoryFilterAlpha(), 4);
            Assert.Equal(0.1f * i, FilterAlpha(s), 4);
            Sprite expected = i == 5 ? sad : neutral;
            Assert.Same(expected, s.Find("PhotoImage").GetComponent<Image>().sprite);
        }
        Assert.Equal(0, s.Completions);
        // Completion does not happen at the fifth tear itself but follows within three seconds.
        s.WaitFor(() => s.Completions == 1, 3f);
    }

    [Fact]
    public void Photo2RubbingAcrossTheShadowClearsItButAFewStrokesDoNot()
    {
        using var s = new Session();
        // The stored alpha of 0.5 is set before the start, and Second shows it unchanged and
        // creates no pieces.
        Session.Flow.SetPhotoMemoryFilterAlpha(0.5f);
        s.StartStep<PhotoTearMinigame>(p => p.variant = PhotoTearVariant.Second);
        s.WaitFor(() => s.Find("ShadowOverlay") != null);
        Assert.Equal(0.5f, FilterAlpha(s));
        Assert.Null(s.Find("Piece1"));

        // Two strokes across the overlay, at heights 0.3 and 0.7, do not clear it: there is still
        // no completion after two seconds.
        s.Run("drag ShadowOverlay 0.02 0.3 0.98 0.3 30", "drag ShadowOverlay 0.98 0.7 0.02 0.7 30", "wait 2");
        Assert.Equal(0, s.Completions);

        // Three more strokes, at the top, middle and bottom, clear it, and the overlay stops
        // taking raycasts. Invariant formatting keeps a dot as the decimal mark in the command.
        foreach (float y in new[] { 0.05f, 0.5f, 0.95f })
            s.Run(FormattableString.Invariant($"drag ShadowOverlay 0.02 {y} 0.98 {y} 30"));
        Assert.False(s.Find("ShadowOverlay").GetComponent<Image>().raycastTarget);
        s.WaitFor(() => s.Completions == 1, 3f);
    }

    [Fact]
    public void APreparedPhotoReusedForTheSecondPhotoAndAgainForTheFirstStartsAfresh()
    {
        using var s = new Session();
        var step = s.StartStep<PhotoTearMinigame>(p => p.variant = PhotoTearVariant.First);
        s.WaitFor(() => s.Find("Piece5") != null);
        for (int i = 1; i <= 5; i++) s.Run($"drag Piece{i} 0.5 0.5 3 0.5");
        s.WaitFor(() => s.Completions == 1, 3f);

        step.variant = PhotoTearVariant.Second;
        step.Begin();
        s.WaitFor(() => s.Find("ShadowOverlay") != null);
        Assert.Null(s.Find("Piece1"));
        // From a fresh Begin, five strokes spread over the height are enough.
        foreach (float y in new[] { 0.05f, 0.3f, 0.5f, 0.7f, 0.95f })
            s.Run(FormattableString.Invariant($"drag ShadowOverlay 0.02 {y} 0.98 {y} 30"));
        s.WaitFor(() => s.Completions == 2, 3f);

        Session.Flow.SetPhotoMemoryFilterAlpha(0f);
        step.variant = PhotoTearVariant.First;
        step.Begin();
        s.WaitFor(() => s.Find("Piece5") != null);
        Assert.Null(s.Find("ShadowOverlay"));
        // After the return to First, the pieces are back and no overlay is left; four tears with a
        // two-second wait still give no completion, and only the fifth does.
        for (int i = 1; i <= 4; i++) s.Run($"drag Piece{i} 0.5 0.5 3 0.5");
        s.Run("wait 2");
        Assert.Equal(2, s.Completions);
        s.Run("drag Piece5 0.5 0.5 3 0.5");
        s.WaitFor(() => s.Completions == 3, 3f);
    }
}
