/*
 * Tests the goal. While items remain, it turns the player away and shows how many are left. Once
 * every item is collected, touching it clears the stage, opens the door, draws the player in and
 * starts the next stage. Clearing stage 4 adds a celebration that waits for a button.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class GoalTests : SceneTest
{
    static GameObject Goal => GameObject.Find("goal");

    static void CollectAll()
    {
        foreach (var item in GameObject.FindGameObjectsWithTag("item")) PutPlayer(item.transform.position);
        Assert.Equal(0, App.itemsRemaining);
        // The 101 frames let the item-complete message clear, so later reads of MessageText see
        // only goal messages.
        Run("101");
    }

    [Fact]
    public void GoalIsLockedWhileItemsRemain()
    {
        StartWithoutEnemies();
        Vector3 outward = Goal.transform.up;
        // Stands 1.2 units out from the goal along its up axis flattened to the ground. That is
        // close enough for the lock message to show and for the player's velocity to point away
        // from the goal.
        PutPlayer(Goal.transform.position - new Vector3(outward.x, 0, outward.z) * 1.2f);
        Assert.Equal("Get all items first!\n3 left", Text("MessageText"));
        Vector3 away = Player.transform.position - Goal.transform.position;
        Assert.True(Vector3.Dot(Player.GetComponent<Rigidbody>().linearVelocity, new Vector3(away.x, 0, away.z)) > 0);
        Assert.False(App.IsEnd());
        Run("101");
        Assert.Null(Session.Find("MessageText"));
    }

    [Fact]
    public void ClearOpensTheDoorUnlocksAndStartsTheNextStage()
    {
        StartGame();
        CollectAll();
        var door = Goal.GetComponentInChildren<GoalDoorScript>();
        Quaternion closed = door.transform.localRotation;
        string shown = PutPlayer(Goal.transform.position);
        Assert.Equal("STAGE CLEAR!", Text("MessageText"));
        Assert.Contains("sound seStageClear", shown);
        Assert.False(App.bgmSource.isPlaying);
        Assert.False(Camera.main.GetComponent<FollowingCamera>().enabled);
        Assert.True(App.IsEnd());
        Assert.Null(Session.Find("Exit"));

        // Exit appears only after 60 frames, and the door has turned after another 60. By then the
        // player stands within 1.5 units of the goal horizontally.
        Run("60");
        Assert.NotNull(Session.Find("Exit"));
        Run("60");
        Assert.NotEqual(closed, door.transform.localRotation);
        Vector3 toGoal = Goal.transform.position - Player.transform.position;
        Assert.True(new Vector3(toGoal.x, 0, toGoal.z).magnitude < 1.5f);

        RunUntil(() => App.currentStage == 2);
        // Clearing stage 1 raises maxStageEasy to 2 in systemData.json before the STAGE 2 banner
        // and resumed play.
        Assert.Contains("\"maxStageEasy\": 2", File.ReadAllText(Path.Combine(Folder, "systemData.json")));
        RunUntil(() => Text("MessageText") == "STAGE 2");
        RunUntil(() => !App.IsEnd());
        Assert.Equal("[EASY] Stage: 2", Text("StageText"));
        Assert.True(Camera.main.GetComponent<FollowingCamera>().enabled);
    }

    [Fact]
    public void ClearingStageFourCelebratesUntilAButtonThenPlaysStageFive()
    {
        StartGame();
        App.StartStage(4);
        RunUntil(() => !App.IsEnd());
        CollectAll();
        PutPlayer(Goal.transform.position);
        RunUntil(() => Text("MessageText")?.Contains("CONGRATULATIONS!") == true);
        Assert.Contains("Cleared Stage 1 to 4!", Text("MessageText"));
        Assert.Equal("bgmCelebration", App.bgmSource.clip.name);
        Assert.NotNull(GameObject.Find("Fireworks"));
        // After 200 more frames the message asks for a button and the game stays ended. Space then
        // starts stage 5, removes the fireworks and brings back bgmPlaying.
        Run("200");
        Assert.Contains("Push A button", Text("MessageText"));
        Assert.True(App.IsEnd());

        Run("Space");
        RunUntil(() => Text("MessageText") == "STAGE 5");
        Assert.Null(GameObject.Find("Fireworks"));
        Assert.True(App.IsEnd());
        RunUntil(() => !App.IsEnd(), 101);
        Assert.Equal("[EASY] Stage: 5", Text("StageText"));
        Assert.Equal("bgmPlaying", App.bgmSource.clip.name);
    }
}
