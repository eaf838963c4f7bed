/*
 * Tests the game-over screen reached by draining all power. Retry restores the stage as autosaved
 * when it last started, Title returns to the title screen, and the easy high score is written to
 * systemData.json.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class GameOverTests : SceneTest
{
    /// <summary>
    /// Keeps only '#' and line breaks and turns every other map character into '.', so two maps
    /// compare equal when their walls match, even if the player, items or enemies moved.
    /// </summary>
    static string Walls() => new string(Session.Map().Select(c => c == '#' || c == '\n' ? c : '.').ToArray());

    static void ScoreAnItem()
    {
        PutPlayer(GameObject.FindGameObjectsWithTag("item")[0].transform.position);
    }

    static string LosePower()
    {
        // Taking away the whole current power drops it to zero. The menu button vanishes at once,
        // the panel is still absent after 70 frames, and it appears within the next 10 frames,
        // whose output is returned.
        App.LossPower(App.power);
        Assert.Null(Session.Find("MenuButton"));
        Run("70");
        Assert.Null(Session.Find("GameOverPanel"));
        return Run("10");
    }

    string SystemData => File.ReadAllText(Path.Combine(Folder, "systemData.json"));

    [Fact]
    public void RetryRebuildsTheStageFromItsStartAndPlayResumes()
    {
        StartGame();
        string maze = Walls();
        Vector3 start = Player.transform.position;
        Vector3 goal = GameObject.Find("goal").transform.position;
        ScoreAnItem();
        string shown = LosePower();
        Assert.Contains("text MessageText: GAME OVER", shown);
        Assert.Contains("panel GameOverPanel", shown);
        Assert.Contains("sound bgmGameOver", shown);
        Assert.Equal(0f, Time.timeScale);

        // Retry brings back the same walls, the start spot, a zero score, 3 items and 2 enemies,
        // and play resumes on stage 1 at full power.
        Run("Return");
        Assert.Null(Session.Find("GameOverPanel"));
        Assert.Equal(maze, Walls());
        Assert.Equal(start.x, Player.transform.position.x, 3);
        Assert.Equal(start.z, Player.transform.position.z, 3);
        Assert.Equal(0, App.totalScore);
        Assert.Equal(3, GameObject.FindGameObjectsWithTag("item").Length);
        Assert.Equal(2, GameObject.FindGameObjectsWithTag("enemy").Length);
        RunUntil(() => !App.IsEnd(), 300);
        Assert.Equal(goal, GameObject.Find("goal").transform.position);
        Assert.Equal("[EASY] Stage: 1", Text("StageText"));
        Assert.Equal("100%", Text("PowerText"));

        // A stage started over an old one (here from stage select) saves only the new stage for Retry.
        Run("JoystickButton7");
        Run("click=StageSelectButton");
        Run("click=StageStartButton");
        // Starting a stage passes through an ended state, so waiting for IsEnd first keeps the
        // next wait from passing at once.
        RunUntil(() => App.IsEnd(), 100);
        RunUntil(() => !App.IsEnd(), 400);
        goal = GameObject.Find("goal").transform.position;
        LosePower();
        Run("Return");
        Assert.Equal(3, GameObject.FindGameObjectsWithTag("item").Length);
        Assert.Equal(2, GameObject.FindGameObjectsWithTag("enemy").Length);
        RunUntil(() => !App.IsEnd(), 300);
        Assert.Equal(goal, GameObject.Find("goal").transform.position);
    }

    [Fact]
    public void TitleGoesBackToTheTitleAndTheHighScoreIsKeptOnlyWhenBeaten()
    {
        StartGame();
        ScoreAnItem();
        int score = App.totalScore;
        LosePower();
        Assert.Contains($"\"highScoreEasy\": {score}", SystemData);
        // Two frames of downward input move the highlight onto TitleButton. Hovering then moves it
        // to RetryButton, yet the click still goes to TitleButton.
        Run("Vertical=-1 2");
        Assert.Equal(Color.yellow, ColorOf("TitleButton"));
        Run("hover=RetryButton");
        Assert.Equal(Color.yellow, ColorOf("RetryButton"));
        Run("click=TitleButton");
        string title = Run("1");
        Assert.Contains("panel TitlePanel", title);
        Assert.Equal(0f, Time.timeScale);

        StartGame();
        Assert.StartsWith($"Hi Score(EASY): {score}\n", Text("ScoreText"));
        LosePower();
        // The second game scores nothing, so losing leaves highScoreEasy at the first score.
        Assert.Contains($"\"highScoreEasy\": {score}", SystemData);
    }

    [Fact]
    public void RetryWithoutAnAutosaveLeavesTheGameAsItIs()
    {
        StartGame();
        ScoreAnItem();
        string maze = Walls();
        int score = App.totalScore;
        // With the autosave file deleted, Retry has nothing to restore: the walls, the score, the
        // 2 remaining items and stage 1 stay as they were.
        File.Delete(Path.Combine(Folder, "autoSaveData_easy.json"));
        LosePower();
        Run("click=RetryButton");
        Assert.Equal(maze, Walls());
        Assert.Equal(score, App.totalScore);
        Assert.Equal(2, GameObject.FindGameObjectsWithTag("item").Length);
        Assert.Equal(1, App.currentStage);
    }
}
