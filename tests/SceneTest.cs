using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Builds the scene through MazeScene in a fresh data folder and drives it like the example.</summary>
public abstract class SceneTest : IDisposable
{
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "piyokoro-" + Guid.NewGuid().ToString("N"));

    protected SceneTest()
    {
        Directory.CreateDirectory(Folder);
        Session.Start(Folder);
    }

    public void Dispose()
    {
        Directory.Delete(Folder, true);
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
        for (int i = 0; i < 400 && App.IsEnd(); i++) Run("1");
        Assert.False(App.IsEnd());
    }

    protected static string Text(string name) => Session.Find(name)?.GetComponent<TMPro.TMP_Text>().text;
}
