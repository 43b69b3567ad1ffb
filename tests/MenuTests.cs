/*
 * Drives the main menu through a Session's text commands and checks the tree that "show" prints:
 * the title built from the saved name, the name prompt, the narrator mode toggle in settings, the
 * exit button, and the exit dialog that escape opens during play. Restart builds a new Player on
 * the same prefs file, so any assertion made after it checks what was saved rather than what is
 * held in memory.
 */
using FenraFen;
using UnityEngine;
using Xunit;

public class MenuTests
{
    [Fact]
    public void StartShowsTitleAndMenuButtons()
    {
        using var s = new Session();
        string shown = s.Show();
        Assert.Contains("Title \"Кто такая Лиза?\"", shown);
        // The expected text includes the newline and indentation of the show output, which pins
        // the label as the direct child of the start button.
        Assert.Contains("StartButton [interactable]\n          Text \"Начать играть\"", shown);
        Assert.Contains("Text \"Настройки\"", shown);
        Assert.Contains("Text \"Выход\"", shown);
    }

    [Fact]
    public void NamePromptSavesTrimmedTitleCasedNameAndBeginsTheGame()
    {
        using var s = new Session();
        s.Run("click StartButton");
        Assert.Contains("NameInput \"Лиза\"", s.Show());
        // The name is typed with surrounding spaces and in lower case, and after a restart the
        // title reads "Анна Мария", so the saved name is trimmed and each word starts with a
        // capital.
        s.Run("type NameInput \"  анна мария \"", "click ContinueButton");
        Assert.Null(s.Find("NamePromptPanel"));
        Assert.Null(s.Find("MainMenu"));
        // Text1 appears only after some game time, so the test waits four seconds before looking
        // for it.
        s.Run("wait 4");
        Assert.NotNull(s.Find("Text1"));

        s.Restart();
        Assert.Contains("Title \"Кто такая Анна Мария?\"", s.Show());
    }

    [Fact]
    public void BlankNameKeepsTheDefault()
    {
        using var s = new Session();
        s.StartGame("Ольга");
        s.Restart();
        // "Ольга" was saved by the first game, yet after a blank entry the title shows the default
        // name rather than the earlier one.
        s.Run("click StartButton", "type NameInput \"   \"", "click ContinueButton");
        s.Restart();
        Assert.Contains("Title \"Кто такая Лиза?\"", s.Show());
    }

    [Fact]
    public void NamePromptClosesOnBackAndOnEscape()
    {
        using var s = new Session();
        s.Run("click StartButton", "click BackButton");
        Assert.Null(s.Find("NamePromptPanel"));
        s.Run("click StartButton", "key escape", "show");
        Assert.Null(s.Find("NamePromptPanel"));
        Assert.NotNull(s.Find("MainMenu"));
    }

    [Fact]
    public void SettingsToggleSwitchesAndSavesNarratorModeAndClosesOnButtonAndEscape()
    {
        using var s = new Session();
        // A fresh prefs file starts with narrator text mode on.
        Assert.True(Session.Get<NarratorView>().TextMode);
        s.Run("click SettingsButton");
        Assert.Contains("NarratorTextModeToggle [on] [interactable]", s.Show());
        s.Run("click NarratorTextModeToggle");
        Assert.False(Session.Get<NarratorView>().TextMode);
        s.Run("click CloseButton");
        Assert.Null(s.Find("SettingsPanel"));

        // After the restart the mode is still off and the toggle shows [off], which shows that the
        // choice was written to prefs.
        s.Restart();
        Assert.False(Session.Get<NarratorView>().TextMode);
        s.Run("click SettingsButton");
        Assert.Contains("NarratorTextModeToggle [off]", s.Show());
        s.Run("key escape", "show");
        Assert.Null(s.Find("SettingsPanel"));
    }

    [Fact]
    public void ExitEndsTheProgram()
    {
        using var s = new Session();
        Assert.False(s.Player.HasQuit);
        s.Run("click ExitButton");
        Assert.True(s.Player.HasQuit);
    }

    [Fact]
    public void EscapeDuringPlayOpensExitDialog()
    {
        using var s = new Session();
        s.StartGame();
        // Escape pressed right after starting opens no dialog, but after six more seconds of play
        // it does.
        s.Run("key escape", "show");
        Assert.Null(s.Find("ExitConfirmPanel"));
        s.Run("wait 6", "key escape", "show");
        Assert.NotNull(s.Find("ExitConfirmPanel"));
        s.Run("click NoButton");
        Assert.Null(s.Find("ExitConfirmPanel"));
        Assert.NotNull(s.Find("Text1"));

        // Yes returns to the main menu, so the title is back and Text1 is gone; the ConfirmWindow/
        // prefix picks the YesButton inside that window.
        s.Run("key escape", "show", "click ConfirmWindow/YesButton");
        Assert.Null(s.Find("ExitConfirmPanel"));
        Assert.Contains("Title \"Кто такая Лиза?\"", s.Show());
        Assert.Null(s.Find("Text1"));
    }
}
