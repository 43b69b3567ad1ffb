using System;
using System.Collections;
using System.IO;
using System.Linq;
using FenraFen;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A player on its own prefs file, driven by the player's commands.</summary>
public sealed class Session : IDisposable
{
    public readonly string PrefsPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".prefs");
    public Player Player;

    public Session() { Player = new Player(PrefsPath); }

    /// <summary>Starts the player again on the same prefs file.</summary>
    public void Restart() { Player = new Player(PrefsPath); }

    public string Run(params string[] commands) => string.Join("\n", commands.Select(Player.Execute)).Trim();

    public string Show() => Run("show");

    public GameObject Find(string name) => Player.Find(name);

    public static T Get<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();

    public static GameFlowController Flow => Get<GameFlowController>();

    /// <summary>From the main menu into the game as the given name, on to step one.</summary>
    public void StartGame(string name = "Лиза") =>
        Run("click StartButton", "type NameInput " + name, "click ContinueButton");

    /// <summary>Runs frames until the condition holds, failing after the given game time.</summary>
    public void WaitFor(Func<bool> condition, float seconds = 30f)
    {
        for (float t = 0f; !condition(); t += Time.deltaTime)
        {
            Assert.True(t < seconds, "timed out");
            Engine.RunFrame();
        }
    }

    /// <summary>Runs a step as GameFlowController.RunStep does, under the host.</summary>
    public T StartStep<T>(Action<T> configure = null) where T : MemoryMiniGameBase
    {
        GameObject host = Find("MinigameHost");
        GameObject go = UiFactory.CreateUIObject(typeof(T).Name, host.transform);
        UiFactory.Stretch(go, 0f, 0f, 0f, 0f);
        T step = go.AddComponent<T>();
        configure?.Invoke(step);
        step.Completed += () => Completions++;
        step.Setup(Flow);
        step.Begin();
        return step;
    }

    public int Completions;

    /// <summary>Runs a coroutine on the flow and tells when it has finished.</summary>
    public Func<bool> Start(IEnumerator routine)
    {
        bool done = false;
        Flow.StartCoroutine(Wrap(routine, () => done = true));
        return () => done;
    }

    static IEnumerator Wrap(IEnumerator routine, Action done)
    {
        yield return routine;
        done();
    }

    public void Dispose() => File.Delete(PrefsPath);
}
