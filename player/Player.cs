// Does the Unity player's part: builds what the game's scene holds, then runs frames and feeds
// the typed commands (see README.md) as pointer, keyboard and text input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using FenraFen;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class Player
{
    public Player(string prefsPath)
    {
        Engine.Reset();
        PlayerPrefs.path = prefsPath;

        // The four layers are added as siblings in this order. Since Drawn and HitAt treat later
        // siblings as on top, Narrator covers Fade, Fade covers MemoryBorder, and MemoryBorder
        // covers SafeGameArea.
        GameObject canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
        UiFactory.Stretch(canvas, 0f, 0f, 0f, 0f);
        AddLayer(canvas, "SafeGameArea");
        AddLayer(canvas, "MemoryBorder").AddComponent<MemoryBorderView>();
        AddLayer(canvas, "Fade").AddComponent<FadeView>();
        AddLayer(canvas, "Narrator").AddComponent<NarratorView>();
        new GameObject("AudioManager").AddComponent<SimpleAudioManager>();
        new GameObject("GameFlow").AddComponent<GameFlowController>();
        // One frame runs before any command is read, so the objects created above have run once
        // before the first "show".
        Engine.RunFrame();
    }

    public bool HasQuit => Application.quitRequested;

    static GameObject AddLayer(GameObject canvas, string name)
    {
        GameObject layer = UiFactory.CreateUIObject(name, canvas.transform);
        UiFactory.Stretch(layer, 0f, 0f, 0f, 0f);
        return layer;
    }

    public static void Main(string[] args)
    {
        var player = new Player(args.Length > 0 ? args[0] : "player.prefs");
        // The prefs path is the first argument, or "player.prefs" when none is given.
        string line;
        // Input stops when a quit is requested, when input ends (ReadLine returns null), or on a
        // line that trims to "quit". That last line never reaches Execute, so no frame runs for
        // it.
        while (!player.HasQuit && (line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            string output = player.Execute(line);
            // Commands that succeed silently return "", so they print nothing.
            if (output.Length > 0) Console.WriteLine(output);
        }
    }

    /// <summary>Runs one command, then one frame; returns what it prints.</summary>
    public string Execute(string line)
    {
        var words = new Queue<string>(Split(line));
        // A blank line returns before the frame step, so it does not advance the game.
        if (words.Count == 0) return "";
        string command = words.Dequeue();
        string output;
        try
        {
            // Each case takes its own arguments from the queue. A missing one makes Dequeue or
            // Peek throw InvalidOperationException, which is reported as missing arguments. "key"
            // matches only when the next word is "escape", so any other key falls to the
            // unknown-command case. "drag" turns every remaining word into a number. "type"
            // rereads the raw line so its text keeps inner spaces.
            output = command switch
            {
                "show" => Show(),
                "click" => Click(words.Dequeue()),
                "drag" => Drag(words.Dequeue(), words.Select(Number).ToArray()),
                "type" => Type(words.Dequeue(), RestAfterName(line)),
                "slider" => SetSlider(words.Dequeue(), Number(words.Dequeue())),
                "key" when words.Peek() == "escape" => PressEscape(),
                "wait" => Wait(Number(words.Dequeue())),
                _ => "unknown command: " + command
            };
        }
        catch (InvalidOperationException)
        {
            output = "missing arguments: " + line;
        }
        catch (FormatException)
        {
            output = "not a number in: " + line;
        }
        // Exactly one frame runs after every non-blank line, even after an error or an unknown
        // command. The output is built before that frame, so "show" reports the state the previous
        // frame left.
        Engine.RunFrame();
        return output;
    }

    /// <summary>
    /// The invariant culture makes "0.5" parse the same on any locale. Bad text throws
    /// FormatException, which Execute catches.
    /// </summary>
    static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

    /// <summary>Words split on spaces; a double-quoted word keeps its spaces.</summary>
    static List<string> Split(string line)
    {
        // Example: `type Name "hello world"` gives ["type", "Name", "hello world"]. Runs of spaces
        // are skipped. A quote only opens a word at the start of a word, and "" gives an empty
        // word.
        var words = new List<string>();
        int i = 0;
        while (i < line.Length)
        {
            if (line[i] == ' ') { i++; continue; }
            if (line[i] == '"')
            {
                int end = line.IndexOf('"', i + 1);
                // An unclosed quote takes the rest of the line. The next index then passes Length
                // and ends the loop.
                if (end < 0) end = line.Length;
                words.Add(line.Substring(i + 1, end - i - 1));
                i = end + 1;
                continue;
            }
            int next = line.IndexOf(' ', i);
            if (next < 0) next = line.Length;
            words.Add(line.Substring(i, next - i));
            i = next;
        }
        return words;
    }

    /// <summary>The text of "type NAME TEXT": the rest of the line, or its quoted part.</summary>
    static string RestAfterName(string line)
    {
        List<string> words = Split(line);
        // Example: for `type Name hello  world`, removing "type" leaves "Name hello  world".
        // Removing "Name" and trimming leaves "hello  world", keeping the double space that Split
        // would drop.
        string rest = line.TrimStart().Substring(words[0].Length).TrimStart();
        // A quoted name is skipped up to its closing quote. Example: `"My Field" "a b"` becomes `
        // "a b"`.
        rest = rest.StartsWith("\"") ? rest.Substring(rest.IndexOf('"', 1) + 1) : rest.Substring(words[1].Length);
        rest = rest.Trim();
        // One outer quote pair is stripped only when both ends are quotes, so a lone `"` is
        // returned as it is.
        return rest.Length > 1 && rest.StartsWith("\"") && rest.EndsWith("\"") ? rest.Substring(1, rest.Length - 2) : rest;
    }

    /// <summary>Active objects in draw order: parents before children, later siblings on top.</summary>
    static IEnumerable<(GameObject obj, int depth)> Drawn()
    {
        // This is an iterative preorder walk. Roots are pushed in reverse and children
        // last-to-first, so the first root and child 0 pop first. Example: root A with children B
        // and C yields A(0), B(1), C(1).
        var stack = new Stack<(Transform, int)>();
        foreach (GameObject root in Engine.RootObjects.Reverse()) stack.Push((root.transform, 0));
        while (stack.Count > 0)
        {
            (Transform t, int depth) = stack.Pop();
            // Children of an inactive object are never pushed, so a whole inactive subtree is
            // skipped.
            if (!t.gameObject.activeSelf) continue;
            yield return (t.gameObject, depth);
            for (int i = t.childCount - 1; i >= 0; i--) stack.Push((t.GetChild(i), depth + 1));
        }
    }

    /// <summary>
    /// Gives slash-joined names from the root, for example "Canvas/Fade/FadeImage".
    /// </summary>
    static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

    /// <summary>The last drawn active object with that name or path ending.</summary>
    public static GameObject Find(string name) =>
        Drawn().Select(d => d.obj).LastOrDefault(o => o.name == name || PathOf(o.transform).EndsWith("/" + name));

    static string Show()
    {
        var sb = new StringBuilder();
        foreach ((GameObject obj, int depth) in Drawn())
        {
            // Each line is indented two spaces per depth. An InputField's text wins over a Text
            // component, and a disabled Text shows nothing. Newlines are escaped so each object
            // stays on one line.
            sb.Append(' ', depth * 2).Append(obj.name);
            InputField field = obj.GetComponent<InputField>();
            Text text = obj.GetComponent<Text>();
            string shown = field != null ? field.text : text != null && text.enabled ? text.text : "";
            if (shown.Length > 0) sb.Append(" \"").Append(shown.Replace("\n", "\\n")).Append('"');
            Toggle toggle = obj.GetComponent<Toggle>();
            Selectable selectable = obj.GetComponent<Selectable>();
            if (toggle != null) sb.Append(toggle.isOn ? " [on]" : " [off]");
            if (selectable is Button || selectable is Toggle)
                sb.Append(selectable.IsInteractable() ? " [interactable]" : " [not interactable]");
            sb.AppendLine();
        }
        return sb.ToString().TrimEnd();
    }

    static GameObject Target(string name, out string error)
    {
        // Fails when no active object has that name, or when the one found takes no raycasts.
        GameObject target = Find(name);
        error = target == null ? "no active object: " + name
            : !EventSystem.TakesRaycasts(target) ? name + " takes no raycasts" : null;
        return error == null ? target : null;
    }

    /// <summary>The screen point at fractions of the target's rect.</summary>
    static Vector2 PointIn(GameObject target, float fx, float fy)
    {
        // The fractions are measured from the rect's xMin/yMin corner. Example: with xMin -100,
        // width 200 and fx 0.25, the local x is -50. Fractions outside 0..1 give points outside
        // the rect.
        Rect rect = target.GetComponent<RectTransform>().rect;
        return target.transform.LocalToScreen(new Vector2(rect.xMin + rect.width * fx, rect.yMin + rect.height * fy));
    }

    /// <summary>What the engine's raycaster hits at a screen point: the last drawn object that takes raycasts there.</summary>
    static GameObject HitAt(Vector2 point) =>
        Drawn().Select(d => d.obj).LastOrDefault(o => EventSystem.TakesRaycasts(o)
            && o.transform is RectTransform rect && rect.rect.Contains(rect.ScreenToLocal(point)));

    /// <summary>The object hit at fractions of the target's rect; what the command prints where that is not the target or a child.</summary>
    static GameObject Press(string name, GameObject target, Vector2 point, out string output)
    {
        // The hit object is returned even when it covers the target. Click and Drag then send
        // their events to the covering object and print the "covered by" message.
        GameObject hit = HitAt(point);
        Transform t = hit?.transform;
        while (t != null && t != target.transform) t = t.parent;
        output = t != null ? "" : hit == null ? "nothing is hit at that point of " + name : name + " is covered by " + hit.name;
        return hit;
    }

    static string Click(string name)
    {
        GameObject target = Target(name, out string error);
        if (target == null) return error;
        // A fresh event at the rect centre gets enter, down, up and click in that order. No exit
        // event is sent.
        var data = new PointerEventData { position = PointIn(target, 0.5f, 0.5f) };
        GameObject hit = Press(name, target, data.position, out string output);
        if (hit == null) return output;
        EventSystem.Send<IPointerEnterHandler>(hit, data, (h, e) => h.OnPointerEnter(e));
        EventSystem.Send<IPointerDownHandler>(hit, data, (h, e) => h.OnPointerDown(e));
        EventSystem.Send<IPointerUpHandler>(hit, data, (h, e) => h.OnPointerUp(e));
        EventSystem.Send<IPointerClickHandler>(hit, data, (h, e) => h.OnPointerClick(e));
        return output;
    }

    static string Drag(string name, float[] args)
    {
        GameObject target = Target(name, out string error);
        if (target == null) return error;
        // Thrown so that Execute prints its missing-arguments message.
        if (args.Length < 4) throw new InvalidOperationException();
        // The numbers are from-x, from-y, to-x, to-y, then an optional step count. The count is
        // truncated and at least 1, defaulting to 10. Example: `drag Bubble 0.5 0.5 2 0.5` moves a
        // tenth of the way per step. Any numbers after the fifth are ignored.
        int steps = args.Length > 4 ? Math.Max(1, (int)args[4]) : 10;
        // Both points are fixed before the drag, so a target that moves under the pointer does not
        // change the path.
        Vector2 from = PointIn(target, args[0], args[1]);
        Vector2 to = PointIn(target, args[2], args[3]);
        var data = new PointerEventData { position = from };
        GameObject hit = Press(name, target, from, out string output);
        if (hit == null) return output;
        EventSystem.Send<IPointerDownHandler>(hit, data, (h, e) => h.OnPointerDown(e));
        // A frame runs before each step so updates and coroutines advance between moves. The loop
        // stops early if the hit object becomes inactive, and then no pointer-up is sent.
        for (int i = 1; i <= steps && hit.activeInHierarchy; i++)
        {
            Engine.RunFrame();
            Vector2 next = Vector2.Lerp(from, to, (float)i / steps);
            data.delta = next - data.position;
            data.position = next;
            EventSystem.Send<IDragHandler>(hit, data, (h, e) => h.OnDrag(e));
        }
        if (!hit.activeInHierarchy) return output;
        data.delta = Vector2.zero;
        EventSystem.Send<IPointerUpHandler>(hit, data, (h, e) => h.OnPointerUp(e));
        return output;
    }

    static string Type(string name, string text)
    {
        // The text is set directly, with no raycast or cover check. Find returns the topmost
        // object with that name even if it has no InputField, so the error can appear while a
        // lower object with that name does have one.
        InputField field = Find(name)?.GetComponent<InputField>();
        if (field == null) return "no active input field: " + name;
        field.text = text;
        return "";
    }

    static string SetSlider(string name, float value)
    {
        Slider slider = Find(name)?.GetComponent<Slider>();
        if (slider == null) return "no active slider: " + name;
        // Unity's Slider clamps the value to its own min and max.
        slider.value = value;
        return "";
    }

    static string PressEscape()
    {
        Keyboard.current.escapeKey.Press();
        return "";
    }

    string Wait(float seconds)
    {
        // Example: for 1 second at a deltaTime of 1/60, this is CeilToInt(60 - 0.001) = 60 frames.
        // The small subtraction stops float error just above 60 from giving 61. Execute then runs
        // one more frame. Zero or negative seconds run none, and a quit request stops the wait
        // early.
        for (int i = Mathf.CeilToInt(seconds / Time.deltaTime - 0.001f); i > 0 && !HasQuit; i--) Engine.RunFrame();
        return "";
    }
}
