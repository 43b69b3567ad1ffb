/*
 * Tests the text erase step. The Text1 variant, reached through StartGame, puts the entered name
 * into the name words, while the Self variant is started directly. Clickable words are named
 * Word_line_index and plain words Plain_line_index. A word counts as erased once its Smear image
 * alpha is above 0.9, and erasing all the words that are needed brings a subtitle and then an
 * interactable Next button.
 */
using FenraFen;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class TextEraseTests
{
    /// <summary>
    /// Returns null when either the object or its Text is missing.
    /// </summary>
    static string TextOf(Session s, string name) => s.Find(name)?.GetComponent<Text>()?.text;

    static bool Erased(Session s, string word) => s.Find(word + "/Smear").GetComponent<Image>().color.a > 0.9f;

    /// <summary>
    /// The comparison with true turns a missing button into false.
    /// </summary>
    static bool NextReady(Session s) => s.Find("NextButton")?.GetComponent<Button>().IsInteractable() == true;

    [Fact]
    public void Text1ShowsTheNameErasesEachThenClosesAndGoesOnToPhoto1()
    {
        using var s = new Session();
        s.StartGame("Анна Мария");
        // The appearance of Line_3 means all the lines are shown.
        s.WaitFor(() => s.Find("Line_3") != null);
        var step = Session.Get<TextEraseMinigame>();
        int completions = 0;
        step.Completed += () => completions++;
        Assert.DoesNotContain("Лиза", s.Show());
        Assert.Equal("Анна Мария", TextOf(s, "Word_1_1/Text"));
        Assert.Equal("смеялась", TextOf(s, "Plain_1_2"));
        Assert.Equal("Анна Мария", TextOf(s, "Word_3_6/Text"));

        GameObject first = s.Find("Word_1_1");
        // Sending pointer enter directly turns on the underline and sets the outline alpha to
        // 0.78.
        EventSystem.Send<IPointerEnterHandler>(first, new PointerEventData(), (h, e) => h.OnPointerEnter(e));
        Assert.True(s.Find("Word_1_1/Underline").GetComponent<Image>().enabled);
        Assert.Equal(0.78f, s.Find("Word_1_1/Text").GetComponent<Outline>().effectColor.a, 3);

        s.Run("click Word_1_1", "click Word_2_1", "wait 1");
        Assert.True(Erased(s, "Word_1_1") && Erased(s, "Word_2_1"));
        // With two of the three name words erased there is no subtitle yet; the third word brings
        // it.
        Assert.Null(s.Find("Subtitle"));
        s.Run("click Word_3_6");
        s.WaitFor(() => TextOf(s, "Subtitle") == "Имя стало слабее.\nПамять ещё держится.\n\nПока держится.");
        // The subtitle appears before Next becomes interactable.
        Assert.False(NextReady(s));
        s.WaitFor(() => NextReady(s));
        Assert.Equal("Далее  →", TextOf(s, "NextButton/Text"));
        Assert.True(Erased(s, "Word_1_1") && Erased(s, "Word_3_6"));

        // A double click on Next still counts as one completion, and Photo1 follows.
        s.Run("click NextButton", "click NextButton");
        s.WaitFor(() => s.Find("Photo1") != null);
        Assert.Equal(1, completions);
    }

    [Fact]
    public void NameHoldingTheDefaultNameIsInsertedWhole()
    {
        using var s = new Session();
        // This name contains the default name, yet it is inserted unchanged into both words.
        s.StartGame("Елизавета");
        s.WaitFor(() => s.Find("Line_3") != null);
        Assert.Equal("Елизавета", TextOf(s, "Word_1_1/Text"));
        Assert.Equal("Елизавета", TextOf(s, "Word_3_6/Text"));
    }

    [Fact]
    public void Text2ErasesTheSelfWordsAndIgnoresPlainWords()
    {
        using var s = new Session();
        s.StartStep<TextEraseMinigame>(t => t.variant = TextEraseVariant.Self);
        // Lines appear one by one: Line_1 is there at once, Line_2 not yet.
        Assert.NotNull(s.Find("Line_1"));
        Assert.Null(s.Find("Line_2"));
        s.WaitFor(() => s.Find("Line_3") != null);
        Assert.Equal("Она", TextOf(s, "Plain_2_1"));

        // Clicking a plain word returns an empty message and erases nothing.
        Assert.Equal("", s.Run("click Plain_2_1"));
        s.Run("click Word_1_1", "click Word_2_3", "click Word_3_1", "wait 1");
        // Erasing keeps each word's text; only the smear covers it.
        Assert.Equal(new[] { "Я", "меня", "Мне" }, new[] { TextOf(s, "Word_1_1/Text"), TextOf(s, "Word_2_3/Text"), TextOf(s, "Word_3_1/Text") });
        Assert.Null(s.Find("Subtitle"));
        Assert.Null(s.Find("NextButton"));

        // The fourth word completes the set and brings the subtitle.
        s.Run("click Word_3_4");
        Assert.Equal("я", TextOf(s, "Word_3_4/Text"));
        s.WaitFor(() => TextOf(s, "Subtitle") == "Осталось меньше слов.\nИ меньше того, кто их помнил.");
        s.WaitFor(() => NextReady(s));
        Assert.True(Erased(s, "Word_1_1") && Erased(s, "Word_3_4"));
        s.Run("click NextButton", "click NextButton", "wait 1");
        Assert.Equal(1, s.Completions);
    }
}
