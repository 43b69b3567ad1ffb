/*
 * Tests the phone swipe step and the mug wipe step, each placed under the minigame host by
 * Session.StartStep so that Completions counts their Completed events. Drag commands give start
 * and end points as fractions of the named object's size. Swiping away every incoming bubble
 * brings a narrator end line and then the Next button, while outgoing bubbles stay where they are.
 * Each test then calls Begin again on the same instance to check that the step resets and can
 * complete a second time.
 */
using FenraFen;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class PhoneTests
{
    /// <summary>
    /// The line's text is its id plus " text", which makes the end subtitle easy to spot in the
    /// show output; each variant uses its own id, phone1_end or phone2_end.
    /// </summary>
    static void AddLine(string id) => Session.Get<NarratorView>().lines.Add(new NarratorView.NarratorLine(id, id + " text"));

    /// <summary>
    /// Anchored positions are compared for exact equality with the value taken before a drag, which
    /// is how a snap-back is detected.
    /// </summary>
    static Vector2 Pos(Session s, string name) => s.Find(name).GetComponent<RectTransform>().anchoredPosition;

    [Theory]
    [InlineData(PhoneSwipeVariant.First, "phone1", "Ты дома?\"\n                TimeText \"19:12\"", "Message_02_Outgoing", new[] { "Message_01_Incoming", "Message_03_Incoming", "Message_05_Incoming" })]
    [InlineData(PhoneSwipeVariant.Second, "phone2", "Не исчезай.\"\n                TimeText \"19:20\"", "Message_03_Outgoing", new[] { "Message_01_Incoming", "Message_02_Incoming", "Message_04_Incoming" })]
    public void IncomingSwipedAwayThenNextCompletesOnce(PhoneSwipeVariant variant, string id, string message, string outgoing, string[] incoming)
    {
        using var s = new Session();
        AddLine(id + "_end");
        // The lambda sets the variant before StartStep calls Setup and Begin.
        var phone = s.StartStep<PhoneSwipeMinigame>(p => p.variant = variant);
        s.Run("wait 2");
        Assert.Contains(message, s.Show());

        Vector2 outgoingStart = Pos(s, outgoing);
        // Run returns the player's message: the drag on an outgoing bubble is refused because it
        // takes no raycasts, and its position does not change.
        Assert.Equal(outgoing + " takes no raycasts", s.Run("drag " + outgoing + " 0.5 0.5 2 0.5"));
        Assert.Equal(outgoingStart, Pos(s, outgoing));

        foreach (string name in incoming)
        {
            // Next must not exist while any incoming bubble is still there.
            Assert.Null(s.Find("NextButton"));
            // The drag runs from the centre to twice the object's width, well past its right edge;
            // the 0.3 s wait gives the bubble time to leave before the lookup.
            s.Run("drag " + name + " 0.5 0.5 2 0.5", "wait 0.3");
            Assert.Null(s.Find(name));
        }
        Assert.NotNull(s.Find(outgoing));
        // The end subtitle shows 0.8 s after the last swipe, and Next reaches full alpha 1.5 s
        // after that.
        s.Run("wait 0.8");
        Assert.Contains("Subtitle \"" + id + "_end text\"", s.Show());
        s.Run("wait 1.5");
        Assert.Equal(1f, s.Find("NextButton").GetComponent<CanvasGroup>().alpha);
        // Repeated clicks on Next, with or without waits between them, add up to a single
        // completion.
        s.Run("click NextButton", "click NextButton", "wait 1", "click NextButton", "wait 1");
        Assert.Equal(1, s.Completions);

        // Begun again on the same instance, the reused Next button takes clicks again.
        phone.Begin();
        s.Run("wait 2");
        foreach (string name in incoming) s.Run("drag " + name + " 0.5 0.5 2 0.5", "wait 0.3");
        // A single three-second wait covers both the 0.8 s and the 1.5 s delays, 2.3 s in total,
        // before Next is clicked.
        s.Run("wait 3", "click NextButton", "wait 1");
        Assert.Equal(2, s.Completions);
    }

    [Fact]
    public void ShortSwipeSnapsBackAndUndeletableBubbleStaysPut()
    {
        using var s = new Session();
        s.StartStep<PhoneSwipeMinigame>(p => p.variant = PhoneSwipeVariant.First);
        s.Run("wait 2");
        Vector2 start = Pos(s, "Message_03_Incoming");
        // A drag from 0.5 to 0.9 covers only 0.4 of the width, so the bubble returns to its start
        // within 0.5 s.
        s.Run("drag Message_03_Incoming 0.5 0.5 0.9 0.5", "wait 0.5");
        Assert.Equal(start, Pos(s, "Message_03_Incoming"));

        GameObject outgoing = s.Find("Message_02_Outgoing");
        start = Pos(s, "Message_02_Outgoing");
        // These events are sent straight to the outgoing bubble, skipping the raycast check that
        // the drag command makes; even with a 400 px delta the bubble stays in place and is not
        // removed.
        var data = new PointerEventData { delta = new Vector2(400f, 0f) };
        EventSystem.Send<IPointerDownHandler>(outgoing, data, (h, e) => h.OnPointerDown(e));
        EventSystem.Send<IDragHandler>(outgoing, data, (h, e) => h.OnDrag(e));
        EventSystem.Send<IPointerUpHandler>(outgoing, data, (h, e) => h.OnPointerUp(e));
        s.Run("wait 0.5");
        Assert.Equal(start, Pos(s, "Message_02_Outgoing"));
        Assert.NotNull(s.Find("Message_02_Outgoing"));
    }

    [Fact]
    public void MugWipedThreeTimesThenNextPlaysEndAndCompletes()
    {
        using var s = new Session();
        AddLine("object_end");
        var mug = s.StartStep<ObjectEraseMinigame>();
        // The lipstick image does not exist right after Begin; it appears during the two-second
        // wait.
        Assert.Null(s.Find("LipstickImage"));
        s.Run("wait 2");
        // Each full wipe from the left edge to the right edge lowers the lipstick alpha: to 0.58
        // after the first, then to 0.28 after the second.
        foreach (float alpha in new[] { 0.58f, 0.28f })
        {
            Assert.Null(s.Find("NextButton"));
            s.Run("drag LipstickImage 0 0.5 1 0.5", "wait 0.3");
            Assert.Equal(alpha, s.Find("LipstickImage").GetComponent<UnityEngine.UI.Image>().color.a, 3);
        }
        // The third wipe, followed by a longer 0.6 s wait, removes the image and shows Next fully.
        s.Run("drag LipstickImage 0 0.5 1 0.5", "wait 0.6");
        Assert.Null(s.Find("LipstickImage"));
        Assert.Equal(1f, s.Find("NextButton").GetComponent<CanvasGroup>().alpha);
        // Here the end line plays only after Next is clicked, and the completion follows 1.2 s
        // later.
        s.Run("click NextButton");
        Assert.Contains("Subtitle \"object_end text\"", s.Show());
        Assert.Equal(0, s.Completions);
        s.Run("wait 1.2");
        Assert.Equal(1, s.Completions);

        // Begun again on the same instance, the wipe zone and the Next button work again.
        mug.Begin();
        s.Run("wait 2");
        for (int i = 0; i < 3; i++) s.Run("drag LipstickImage 0 0.5 1 0.5", "wait 0.6");
        s.Run("click NextButton", "wait 1.2");
        Assert.Equal(2, s.Completions);
    }
}
