using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Builds the scene through MazeScene in a fresh data folder and drives it like the example.</summary>
public abstract class SceneTest : IDisposable
{
    /// <summary>
    /// A unique folder per test keeps save files from carrying over between tests.
    /// </summary>
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "piyokoro-" + Guid.NewGuid().ToString("N"));

    protected SceneTest()
    {
        Directory.CreateDirectory(Folder);
        Session.Start(Folder);
    }

    public void Dispose()
    {
        // The folder is deleted before the error check, so a failing check does not leave it
        // behind.
        Directory.Delete(Folder, true);
        // Errors logged by the host fail the test even when every assertion passed.
        Assert.Empty(Host.Errors);
    }

    protected static string Run(string line) => Session.Run(line);

    protected static MazeAppScript App => UnityEngine.Object.FindObjectOfType<MazeAppScript>();
    protected static GameObject Player => GameObject.Find("Player");

    /// <summary>From the title: picks the mode, starts, and runs until play begins.</summary>
    protected static void StartGame(bool hard = false)
    {
        Run("10");
        if (hard) Run("Horizontal=1 2");
        Run("10");
        Run("Vertical=-1 2");
        Run("10");
        Run("Return");
        // Fails if play has not begun within 400 frames.
        RunUntil(() => !App.IsEnd(), 400);
    }

    /// <summary>StartGame, then takes the enemies out: one may stand where a test puts the chick.</summary>
    protected static void StartWithoutEnemies()
    {
        StartGame();
        // Destroyed immediately so they are gone before the next frame runs.
        foreach (var e in GameObject.FindGameObjectsWithTag("enemy")) UnityEngine.Object.DestroyImmediate(e);
    }

    /// <summary>Runs frames one at a time until the condition holds, failing past the limit.</summary>
    protected static void RunUntil(Func<bool> done, int limit = 1000)
    {
        // The condition is checked before each frame, so none run if it already holds.
        for (int i = 0; i < limit && !done(); i++) Run("1");
        Assert.True(done());
    }

    /// <summary>Puts the chick on the ground at p's x and z, then runs frames.</summary>
    protected static string PutPlayer(Vector3 p, int frames = 1)
    {
        // The height is fixed at 0.5 whatever p.y is.
        Player.transform.position = new Vector3(p.x, 0.5f, p.z);
        return Run(frames.ToString());
    }

    /// <summary>
    /// Returns null when the object is absent.
    /// </summary>
    protected static string Text(string name) => Session.Find(name)?.GetComponent<TMPro.TMP_Text>().text;
    protected static Color ColorOf(string name) => Session.Find(name).GetComponent<UnityEngine.UI.Image>().color;
}
