/*
 * Plays the whole game through a Session, step by step, by each step's own input, up to the end
 * menu. After each step the test checks which object shows next and how open the memory border is.
 * The border is read from the top bar's anchor. The end-menu tests then check Play Again, the
 * escape-key quit to the main menu, Restart and the main-menu button.
 */
using System.Linq;
using FenraFen;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class GameTests
{
    /// <summary>
    /// Expected BorderOpen before each step after the first: entry i - 1 is checked when step i
    /// appears.
    /// </summary>
    static readonly float[] VisiblePercents = { 0.92f, 0.88f, 0.84f, 0.8f, 0.74f, 0.68f, 0.6f, 0.5f, 0.35f };

    /// <summary>
    /// Derived from the top bar's anchorMin.y. For example, 0.96 gives 1 - 2 * 0.04 = 0.92, and 1
    /// gives fully open, 1.
    /// </summary>
    static float BorderOpen => 1f - 2f * (1f - Session.Get<MemoryBorderView>().topBar.rectTransform.anchorMin.y);

    /// <summary>
    /// An object is ready when it exists and takes raycasts. If it has a Selectable, that
    /// Selectable must also be interactable; an object with none passes the last test.
    /// </summary>
    static bool Ready(GameObject go) =>
        go != null && EventSystem.TakesRaycasts(go) && (go.GetComponent<Selectable>() is not Selectable sel || sel.IsInteractable());

    /// <summary>Waits until NAME takes input, then runs the command on it.</summary>
    static void On(Session s, string command, string name, string args = "")
    {
        s.WaitFor(() => Ready(s.Find(name)));
        // Run's output must be empty, because a refused command returns a message, as the
        // MemoryLinks test shows with "takes no raycasts".
        Assert.Equal("", s.Run($"{command} {name} {args}".Trim()));
    }

    /// <summary>Plays every step by its own input, checking the order and the border after each.</summary>
    static void PlayToEndMenu(Session s)
    {
        string[] steps = { "Text1", "Photo1", "Phone1", "Audio", "Text2", "Object", "Photo2", "Phone2", "Links" };
        s.StartGame("Анна");
        for (int i = 0; i < steps.Length; i++)
        {
            s.WaitFor(() => s.Find(steps[i]) != null);
            // The first step must find the border fully open. Each later step must find the value
            // left by the step before it.
            Assert.Equal(i == 0 ? 1f : VisiblePercents[i - 1], BorderOpen, 4);
            switch (steps[i])
            {
                case "Text1":
                    foreach (string word in new[] { "Word_1_1", "Word_2_1", "Word_3_6" }) On(s, "click", word);
                    break;
                case "Text2":
                    foreach (string word in new[] { "Word_1_1", "Word_2_3", "Word_3_1", "Word_3_4" }) On(s, "click", word);
                    break;
                case "Photo1":
                    for (int p = 1; p <= 5; p++) On(s, "drag", "Piece" + p, "0.5 0.5 3 0.5");
                    break;
                case "Phone1":
                case "Phone2":
                    string[] incoming = steps[i] == "Phone1" ? new[] { "01", "03", "05" } : new[] { "01", "02", "04" };
                    foreach (string n in incoming) On(s, "drag", $"Message_{n}_Incoming", "0.5 0.5 2 0.5");
                    break;
                case "Audio":
                    On(s, "click", "PlayButton");
                    foreach (int n in new[] { 1, 3, 5, 7 }) On(s, "click", "Segment" + n);
                    break;
                case "Object":
                    On(s, "drag", "LipstickImage", "0 0.5 1 0.5");
                    s.Run("wait 0.3");
                    On(s, "drag", "LipstickImage", "0 0.5 1 0.5");
                    s.Run("wait 0.3");
                    On(s, "drag", "LipstickImage", "0 0.5 1 0.5");
                    break;
                case "Photo2":
                    // Rubbed row by row until the cleared shadow stops taking input.
                    foreach (string y in new[] { "0.05", "0.3", "0.5", "0.7", "0.95" })
                    {
                        // The first row is always rubbed. Later rows are rubbed only while
                        // ShadowOverlay still takes input, since On would otherwise wait on an
                        // object that no longer becomes ready.
                        if (y == "0.05" || Ready(s.Find("ShadowOverlay"))) On(s, "drag", "ShadowOverlay", $"0.02 {y} 0.98 {y} 30");
                    }
                    break;
                case "Links":
                    foreach (string arrow in new[] { "Photo", "Messages", "Voice", "Mug", "Name" }) On(s, "drag", "Arrow_" + arrow, "0.1 0.5 0.9 0.5");
                    break;
            }
            // These steps finish with an explicit NextButton click. The other steps are left to
            // move on by themselves.
            if (new[] { "Text1", "Phone1", "Audio", "Text2", "Object", "Phone2" }.Contains(steps[i])) On(s, "click", "NextButton");
        }
        // The test waits for whichever comes first. EndMenu being absent then proves that the
        // border closed fully before the end menu appeared.
        s.WaitFor(() => s.Find("EndMenu") != null || BorderOpen == 0f);
        Assert.Null(s.Find("EndMenu"));
        s.WaitFor(() => s.Find("EndMenu") != null);
        Assert.Equal(0f, BorderOpen);
    }

    [Fact]
    public void WholeGamePlaysFromTheMenuToTheEndMenu()
    {
        using var s = new Session();
        PlayToEndMenu(s);
        string shown = s.Show();
        Assert.Contains("Text \"Ещё раз\"", shown);
        Assert.Contains("Text \"Главное меню\"", shown);
        Assert.Null(s.Find("Links"));
    }

    [Fact]
    public void EndMenuPlaysAgainFromTheIntroOrGoesToTheMainMenu()
    {
        using var s = new Session();
        PlayToEndMenu(s);
        s.Run("click PlayAgainButton");
        Assert.Null(s.Find("EndMenu"));
        // After Play Again the border must be back to 1 while Text1 is still absent. Text1 then
        // appears later, within the longer wait.
        s.WaitFor(() => BorderOpen == 1f, 1f);
        Assert.Null(s.Find("Text1"));
        s.WaitFor(() => s.Find("Text1") != null, 5f);
        Assert.Equal(1f, BorderOpen);

        // Escape followed by YesButton leaves the running game for the main menu. Restart then
        // gives a fresh playthrough for the main-menu button check.
        s.Run("wait 4", "key escape", "show", "click YesButton");
        Assert.NotNull(s.Find("MainMenu"));
        s.Restart();
        PlayToEndMenu(s);
        s.Run("click MainMenuButton");
        Assert.Null(s.Find("EndMenu"));
        Assert.Contains("Title \"Кто такая Анна?\"", s.Show());
        Assert.Equal(1f, BorderOpen);
    }
}
