/*
 * Drives the memory-links step through a Session by dragging across named arrows. Each test starts
 * with the loved person's name set and waits until Arrow_Mug exists. The tests check three cases:
 * cutting the name arrow first only flashes it, the four other arrows must be cut before the name
 * arrow breaks and completes the step, and a drag that is too short cuts nothing.
 */
using FenraFen;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MemoryLinksTests
{
    static readonly string[] Others = { "Arrow_Photo", "Arrow_Messages", "Arrow_Voice", "Arrow_Mug" };

    static Session Links()
    {
        var s = new Session();
        // The name is set before the step starts, so that Node_Name shows it.
        Session.Flow.SetLovedPersonName("Анна");
        s.StartStep<MemoryLinksMinigame>();
        s.WaitFor(() => s.Find("Arrow_Mug") != null);
        return s;
    }

    static MemoryArrowView Arrow(Session s, string name) => s.Find(name).GetComponent<MemoryArrowView>();

    [Fact]
    public void CuttingTheNameFirstOnlyFlashesIt()
    {
        using var s = Links();
        Assert.Contains("Node_Name \"Анна\"", s.Show());
        s.Run("drag Arrow_Name 0.1 0.5 0.9 0.5");
        Assert.False(Arrow(s, "Arrow_Name").IsBroken);
        // Mid-flash, the colour is pulled toward red.
        Assert.True(s.Find("Arrow_Name").GetComponent<Image>().color.g < 0.7f);
        // The name node's text stays fully opaque, while the final cut fades it below 0.2.
        Assert.Equal(1f, s.Find("Node_Name").GetComponent<Text>().color.a);
    }

    [Fact]
    public void CuttingTheOthersThenTheNameBreaksAllAndCompletes()
    {
        using var s = Links();
        foreach (string arrow in Others) s.Run("drag " + arrow + " 0.1 0.5 0.9 0.5");
        Assert.All(Others, a => Assert.True(Arrow(s, a).IsBroken));
        // A broken arrow no longer takes raycasts, so Run refuses the drag and returns this
        // message.
        Assert.Equal("Arrow_Photo takes no raycasts", s.Run("drag Arrow_Photo 0.1 0.5 0.9 0.5"));
        Assert.False(Arrow(s, "Arrow_Name").IsBroken);
        Assert.Equal(0, s.Completions);

        s.Run("drag Arrow_Name 0.1 0.5 0.9 0.5", "wait 0.5");
        Assert.True(Arrow(s, "Arrow_Name").IsBroken);
        Assert.True(s.Find("Node_Name").GetComponent<Text>().color.a < 0.2f);
        s.WaitFor(() => s.Completions == 1);
    }

    [Fact]
    public void ADragShorterThanTheCutDistanceCutsNothing()
    {
        using var s = Links();
        // These drags span 0.4 to 0.6 of the arrow, where the cutting drags span 0.1 to 0.9.
        s.Run("drag Arrow_Photo 0.4 0.5 0.6 0.5", "drag Arrow_Name 0.4 0.5 0.6 0.5");
        Assert.False(Arrow(s, "Arrow_Photo").IsBroken);
        Assert.False(Arrow(s, "Arrow_Name").IsBroken);
        // The colour must equal this fixed value, whose green is above the 0.7 that a flash falls
        // below.
        Assert.Equal(new Color(0.84f, 0.74f, 0.58f, 0.9f), s.Find("Arrow_Name").GetComponent<Image>().color);
    }
}
