/*
 * Checks that the click command refuses a target that another UI element covers, returning a
 * "covered by" message that names the object on top, both for menu panels and for the exit
 * dialog's Blocker over a running step.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PointerTests
{
    [Fact]
    public void OpenPanelsBlockTheMenuBehindThem()
    {
        using var s = new Session();
        // With settings open, the start button lies under a settings slider, so the click is
        // reported as covered and no name prompt opens.
        Assert.Equal("StartButton is covered by Фон/эмбиентSlider", s.Run("click SettingsButton", "click StartButton"));
        Assert.Null(s.Find("NamePromptPanel"));
        s.Run("click CloseButton");

        Assert.Equal("SettingsButton is covered by NamePromptWindow", s.Run("click StartButton", "click SettingsButton"));
        Assert.Null(s.Find("SettingsPanel"));
    }

    [Fact]
    public void ExitDialogBlocksTheStepUntilClosed()
    {
        using var s = new Session();
        s.StartGame();
        s.WaitFor(() => s.Find("Line_3") != null);
        Image smear = s.Find("Word_1_1/Smear").GetComponent<Image>();
        s.Run("wait 1", "key escape");

        // While the dialog is open the word's smear stays at alpha 0; after No, the same click
        // returns an empty message and the smear rises above 0.9.
        Assert.Equal("Word_1_1 is covered by Blocker", s.Run("click Word_1_1", "wait 1"));
        Assert.Equal(0f, smear.color.a);
        s.Run("click NoButton");
        Assert.Null(s.Find("ConfirmWindow"));
        Assert.Equal("", s.Run("click Word_1_1", "wait 1"));
        Assert.True(smear.color.a > 0.9f);
    }
}
