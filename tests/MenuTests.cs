/*
 * Tests the pause menu opened with JoystickButton7 or MenuButton. The menu stops time and is
 * steered by vertical input, hovering and clicks. It holds the volume sliders, the fullscreen
 * toggles, stage select, save, load and quit. Results are read from Run output, Text, ColorOf and
 * the files in the test folder.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class MenuTests : SceneTest
{
    [Fact]
    public void MenuOpensAndClosesStopsTimeAndHighlights()
    {
        StartGame();
        Assert.Contains("panel VolumePanel", Run("JoystickButton7"));
        Assert.Equal(0f, Time.timeScale);
        Assert.Null(Session.Find("MenuButton"));
        // Each two-frame downward input moves the highlight one button. With 10 frames between
        // them, two steps land on FullscreenButton.
        Run("Vertical=-1 2");
        Run("10");
        Run("Vertical=-1 2");
        Assert.Equal(Color.yellow, ColorOf("FullscreenButton"));
        Run("hover=QuitButton");
        Assert.Equal(Color.yellow, ColorOf("QuitButton"));
        Assert.Equal(Color.white, ColorOf("FullscreenButton"));
        Assert.Equal(Vector3.one * 1.1f, Session.Find("QuitButton").transform.localScale);
        // Clicking the panel's background closes the menu and sets timeScale back to 1.
        Assert.DoesNotContain("panel VolumePanel", Run("click=VolumePanelBg"));
        Assert.Equal(1f, Time.timeScale);

        Run("hover=MenuButton");
        Assert.Equal(Vector3.one * 1.1f, Session.Find("MenuButton").transform.localScale);
        Run("leave=MenuButton");
        Assert.Equal(Vector3.one, Session.Find("MenuButton").transform.localScale);
        Assert.Contains("panel VolumePanel", Run("click=MenuButton"));
        Assert.DoesNotContain("panel VolumePanel", Run("JoystickButton7"));
    }

    [Fact]
    public void VolumeSlidersSetTheSources()
    {
        StartGame();
        Run("JoystickButton7");
        Run("Horizontal=1 1");
        Run("Horizontal=-1 1");
        Run("5");
        Run("Horizontal=-1 1");
        // After these steps the BGM slider reads 0.95. The BGM source plays at half the slider
        // value, so 0.95 gives 0.475 and 0.4 gives 0.2.
        Assert.Equal(0.95f, App.bgmSlider.value, 3);
        Assert.Equal(0.95f * 0.5f, App.bgmSource.volume, 3);
        Run("slide=BgmSlider=0.4");
        Assert.Equal(0.2f, App.bgmSource.volume, 3);

        Run("Vertical=-1 2");
        Run("10");
        // Moving down to the SE slider and stepping left sets both the menu's and the player's SE
        // sources to the slider value itself, and plays a preview sound.
        string shown = Run("Horizontal=-1 1");
        Assert.Equal(0.95f, App.seSlider.value, 3);
        Assert.Equal(0.95f, App.seSource.volume, 3);
        Assert.Equal(0.95f, Player.GetComponent<PiyoKoroScript1>().seSource.volume, 3);
        Assert.Contains("sound seJumpForPreview", shown);
    }

    [Fact]
    public void FullscreenOnAndOff()
    {
        StartGame();
        Run("JoystickButton7");
        Assert.Contains("fullScreen True", Run("click=FullscreenButton"));
        Assert.Contains("fullScreen False", Run("click=ExitFullscreenButton"));
        Run("Vertical=1 2");
        Run("10");
        // After upward input, JoystickButton0 presses the highlighted button, which turns
        // fullscreen on.
        Assert.Contains("fullScreen True", Run("JoystickButton0"));
    }

    [Fact]
    public void StageSelectStopsAtTheHighestUnlockedStageAndStartsIt()
    {
        // Unlocks easy stages up to 3 before the game reads systemData.json. The slider's maximum
        // is therefore 3, and four long right inputs stop there.
        File.WriteAllText(Path.Combine(Folder, "systemData.json"), "{\"maxStageEasy\": 3, \"maxStageHard\": 1}");
        StartGame();
        Run("JoystickButton7");
        string shown = Run("click=StageSelectButton");
        Assert.Contains("panel StageSelectPanel", shown);
        Assert.DoesNotContain("panel VolumePanel", shown);
        Assert.Equal(3f, App.stageSlider.maxValue);
        for (int i = 0; i < 4; i++) Run("Horizontal=1 10");
        Assert.Equal("3", Text("StageValueText"));
        Run("slide=StageSlider=2");
        Assert.Equal("2", Text("StageValueText"));
        Run("click=StageStartButton");
        RunUntil(() => App.currentStage == 2 && !App.IsEnd(), 400);
        Assert.Equal("[EASY] Stage: 2", Text("StageText"));
        Assert.Equal(1f, Time.timeScale);

        Run("JoystickButton7");
        Assert.Contains("panel StageSelectPanel", Run("click=StageSelectButton"));
        // After a stage starts from stage select, the first background click closes only that
        // panel and time keeps running. A second click finds no menu open.
        Assert.DoesNotContain("panel StageSelectPanel", Run("click=VolumePanelBg"));
        Assert.Equal(1f, Time.timeScale);
        Assert.DoesNotContain("panel VolumePanel", Run("click=VolumePanelBg"));
        Assert.Contains("panel VolumePanel", Run("click=MenuButton"));
        Run("click=StageSelectButton");
        Assert.DoesNotContain("panel StageSelectPanel", Run("JoystickButton7"));
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void SaveThenLoadRestoresTheGame()
    {
        StartGame();
        Run("JoystickButton7");
        Assert.Contains("text FloatingText: <color=#00FF00>SAVE SUCCESS!</color>", Run("click=SaveButton"));
        Assert.True(File.Exists(Path.Combine(Folder, "saveData_easy.json")));
        Vector3 saved = Player.transform.position;
        Run("JoystickButton7");

        // Collecting an item and losing 30 power change the game, so the load has something to
        // undo.
        PutPlayer(GameObject.FindGameObjectsWithTag("item")[0].transform.position);
        App.LossPower(30);
        Assert.Equal(2, GameObject.FindGameObjectsWithTag("item").Length);

        Run("JoystickButton7");
        string shown = Run("click=LoadButton");
        Assert.Contains("text FloatingText: <color=#00FFFF>LOAD SUCCESS!</color>", shown);
        Assert.Contains("sound bgmPlaying", shown);
        Assert.DoesNotContain("panel VolumePanel", shown);
        Assert.Equal(3, GameObject.FindGameObjectsWithTag("item").Length);
        Assert.Equal("100%", Text("PowerText"));
        Assert.Equal(0, App.totalScore);
        Assert.Equal(saved.x, Player.transform.position.x, 3);
        Assert.Equal(saved.z, Player.transform.position.z, 3);
        // Loading rebuilds the walls at height 1, restores the saved x and z, closes the menu, and
        // restarts time and the BGM.
        Assert.All(GameObject.FindGameObjectsWithTag("ob_wall"), w => Assert.Equal(1f, w.transform.position.y, 3));
        Assert.False(App.IsEnd());
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void LoadWithoutASaveShowsNoDataAndQuitGoesToTheTitle()
    {
        StartGame();
        Run("JoystickButton7");
        // With no save file, the load reports NO DATA, changes nothing and leaves the menu open.
        Assert.Contains("text FloatingText: <color=#FF0000>NO DATA</color>", Run("click=LoadButton"));
        Assert.Equal(3, GameObject.FindGameObjectsWithTag("item").Length);
        Assert.Contains("panel VolumePanel", Run("1"));
        Run("click=QuitButton");
        string title = Run("1");
        Assert.Contains("panel TitlePanel", title);
        Assert.Equal(0f, Time.timeScale);
    }
}
