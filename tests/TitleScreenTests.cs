/*
 * Tests the title screen: time stays stopped there, starting in hard mode begins stage 1 with time
 * running, and Exit requests a quit.
 */
using UnityEngine;
using Xunit;

public class TitleScreenTests : SceneTest
{
    [Fact]
    public void StartInHardBeginsStageOneWithTimeRunning()
    {
        string title = Run("10");
        Assert.Contains("panel TitlePanel", title);
        Assert.Equal(0f, Time.timeScale);
        StartGame(hard: true);
        Assert.Null(Session.Find("TitlePanel"));
        Assert.Equal("[HARD] Stage: 1", Text("StageText"));
        float before = Time.time;
        Run("10");
        Assert.True(Time.time > before);
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void ExitQuits()
    {
        Run("10");
        // The exit click's output contains quit, and the host records the request.
        Assert.Contains("quit", Run("click=ExitButton"));
        Assert.True(Host.QuitRequested);
    }
}
