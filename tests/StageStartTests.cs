/*
 * Tests what starting a stage builds: the counts and heights of walls, goal, enemies and items;
 * the HUD texts; the autosave; the map size; a border closed except for the goal's opening; and
 * hearts drawn from power.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class StageStartTests : SceneTest
{
    static int MapWidth() => Session.Map().Split('\n')[0].Length;

    static void PlayStage(int stage)
    {
        App.StartStage(stage);
        RunUntil(() => !App.IsEnd(), 300);
    }

    [Fact]
    public void StageBuildsMazeEnemiesItemsAndAutosavesThenPlays()
    {
        StartGame();
        Assert.Equal(2, GameObject.FindGameObjectsWithTag("enemy").Length);
        Assert.Equal(3, GameObject.FindGameObjectsWithTag("item").Length);
        Assert.All(GameObject.FindGameObjectsWithTag("ob_wall"), w => Assert.Equal(1f, w.transform.position.y, 3));
        Assert.Equal(0f, GameObject.Find("goal").transform.position.y, 3);
        Assert.Equal("Items: 0 / 3", Text("ItemsText"));
        Assert.Equal("100%", Text("PowerText"));
        Assert.NotNull(Session.Find("MenuButton"));
        Assert.Contains("\"currentStage\": 1", File.ReadAllText(Path.Combine(Folder, "autoSaveData_easy.json")));
        Assert.Equal(29, MapWidth());

        // Stage 1 gives 2 enemies, 3 items and 29 columns. Stage 2 gives 3 enemies, 4 items, 33
        // columns, an evening skybox and its number in the autosave.
        PlayStage(2);
        Assert.Equal(33, MapWidth());
        Assert.Equal(3, GameObject.FindGameObjectsWithTag("enemy").Length);
        Assert.Equal(4, GameObject.FindGameObjectsWithTag("item").Length);
        Assert.Equal("SkyEvening", RenderSettings.skybox.name);
        Assert.Equal("[EASY] Stage: 2", Text("StageText"));
        Assert.Contains("\"currentStage\": 2", File.ReadAllText(Path.Combine(Folder, "autoSaveData_easy.json")));
    }

    [Fact]
    public void BorderIsClosedExceptAtTheGoalsOpening()
    {
        StartGame();
        for (int stage = 1; stage <= 8; stage++)
        {
            // Every pass after the first restarts stage 1, so the border check runs on eight
            // builds of it.
            if (stage > 1) PlayStage(1);
            string[] rows = Session.Map().TrimEnd('\n').Split('\n');
            int w = rows.Length;
            // Uses the row count as the width as well, so the map is read as square. Corners are
            // counted twice. The border must hold exactly 3 non-wall cells, with a single G among
            // them.
            var border = Enumerable.Range(0, w).SelectMany(i => new[] { rows[0][i], rows[w - 1][i], rows[i][0], rows[i][w - 1] });
            var open = border.Where(c => c != '#').ToList();
            Assert.Equal(3, open.Count);
            Assert.Single(open, 'G');
        }
    }

    [Fact]
    public void HeartsShowFullHalfAndEmptyByPower()
    {
        StartGame();
        // Keeps each heart sprite's name after its first five characters. At 100 power all five
        // hearts read 10. At 85 the last one reads 05. At 25 they read 10, 05, then 00 three
        // times.
        string Hearts() => string.Concat(App.heartImages.Select(h => h.sprite.name.Substring(5)));
        Assert.Equal("1010101010", Hearts());
        App.LossPower(15);
        Assert.Equal("1010101005", Hearts());
        App.LossPower(60);
        Assert.Equal("1005000000", Hearts());
    }
}
