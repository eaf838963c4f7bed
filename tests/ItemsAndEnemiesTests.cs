/*
 * Tests picking up items and meeting enemies. ItemsTests moves the player onto items and checks
 * power, score, counters and floating text. EnemiesTests first trims the enemies to one and places
 * it and the player by hand. It then reads velocities flattened to the ground to judge stomps,
 * side hits, wall turns and chasing.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class ItemsTests : SceneTest
{
    static string Touch(GameObject item) => PutPlayer(item.transform.position);

    [Fact]
    public void PickingItemsAddsPowerScoreAndShowsFloatingText()
    {
        StartWithoutEnemies();
        var items = GameObject.FindGameObjectsWithTag("item");
        var first = items[0].GetComponent<ItemScript>();
        int points = first.scorePoints;
        string shown = Touch(items[0]);
        // A destroyed Unity object compares as false, so this checks that the touched item is
        // gone. Power stays at 100 because it was already full.
        Assert.False(items[0]);
        Assert.Equal("Items: 1 / 3", Text("ItemsText"));
        Assert.Equal(100, App.power);
        Assert.Equal(points, App.totalScore);
        Assert.Contains("sound seRecovery", shown);
        Assert.Contains($"text FloatingText: <color=#00FF00>+{first.recoveryAmount}power</color>", shown);
        var floating = GameObject.Find("FloatingText");
        float y = floating.transform.position.y;
        // The floating text rises and fades within 25 frames and is destroyed by frame 55.
        Run("25");
        Assert.True(floating.transform.position.y > y);
        Assert.True(floating.GetComponent<TMPro.TMP_Text>().color.a < 0.6f);
        Run("30");
        Assert.False(floating);
    }

    [Fact]
    public void PowerIsCappedAndTheLastItemCompletesTheSet()
    {
        StartWithoutEnemies();
        var items = GameObject.FindGameObjectsWithTag("item");
        App.LossPower(30);
        int recovery = items[0].GetComponent<ItemScript>().recoveryAmount;
        Touch(items[0]);
        // From 70 power the first item adds its recovery, but never past 100.
        Assert.Equal(System.Math.Min(100, 70 + recovery), App.power);
        Touch(items[1]);
        Assert.Null(Session.Find("MessageText"));
        Touch(items[2]);
        Assert.Equal("All Items Complete!", Text("MessageText"));
        Assert.Equal("Items: 3 / 3 Complete!", Text("ItemsText"));
        Run("101");
        Assert.Null(Session.Find("MessageText"));
    }
}

public class EnemiesTests : SceneTest
{
    /// <summary>
    /// Reads the enemy's non-public moveDirection field so a test can set its heading directly.
    /// </summary>
    static readonly FieldInfo MoveDirection = typeof(EnemyMoveScript).GetField("moveDirection", BindingFlags.Instance | BindingFlags.NonPublic);

    static GameObject OnlyEnemy()
    {
        var enemies = GameObject.FindGameObjectsWithTag("enemy");
        foreach (var e in enemies.Skip(1)) Object.DestroyImmediate(e);
        return enemies[0];
    }

    static Vector3 Heading(GameObject enemy)
    {
        Vector3 v = enemy.GetComponent<Rigidbody>().linearVelocity;
        return new Vector3(v.x, 0, v.z).normalized;
    }

    [Fact]
    public void StompingDefeatsTheEnemyForPoints()
    {
        StartGame();
        var enemy = OnlyEnemy();
        // The enemy sits just below the player's height, and the player drops onto it from one
        // unit above at speed -3. This counts as a stomp: the player bounces up and 50 points are
        // scored with no power loss. The enemy flattens by frame 22 and is gone by frame 32.
        enemy.transform.position = Player.transform.position + new Vector3(0, -0.1f, 0);
        Player.transform.position = enemy.transform.position + new Vector3(0, 1.0f, 0);
        Player.GetComponent<Rigidbody>().linearVelocity = new Vector3(0, -3, 0);
        string shown = Run("2");
        Assert.True(Player.GetComponent<Rigidbody>().linearVelocity.y > 0);
        Assert.Equal(50, App.totalScore);
        Assert.Contains("text FloatingText: <color=#00FFFF>+50point</color>", shown);
        Assert.Contains("sound seEnemyDefeat", shown);
        Run("20");
        Assert.True(enemy.transform.localScale.y < 0.5f);
        Run("10");
        Assert.False(enemy);
        Assert.Equal("100%", Text("PowerText"));
    }

    [Fact]
    public void SideHitCostsPowerThenOneSecondOfSafetyAndZeroPowerEndsTheStage()
    {
        StartGame();
        var enemy = OnlyEnemy();
        Vector3 open = Player.transform.position + new Vector3(-0.5f, -0.1f, 0);
        // Puts the enemy 0.5 left of the player's first spot and the player 0.85 to its right at
        // nearly the same height, so they meet from the side.
        void Bump()
        {
            enemy.transform.position = open;
            Player.transform.position = open + new Vector3(0.85f, 0.1f, 0);
        }
        Bump();
        string shown = Run("1");
        Assert.Equal("90%", Text("PowerText"));
        Assert.Contains("text FloatingText: -10power", shown);
        Assert.Contains("sound seDamage", shown);
        Assert.True(Player.GetComponent<Rigidbody>().linearVelocity.x > 1f);
        Run("5");
        // A second bump 6 frames after the first costs no power.
        Bump();
        Run("1");
        Assert.Equal("90%", Text("PowerText"));

        // Moving 3 units away and waiting 50 frames ends the protection. A hit at 10 power then
        // brings it to 0% and ends the stage.
        Player.transform.position += new Vector3(0, 0, 3);
        Run("50");
        App.power = 10;
        Bump();
        Run("1");
        Assert.Equal("0%", Text("PowerText"));
        Assert.True(App.IsEnd());
    }

    [Fact]
    public void AWallTurnsAWanderingEnemy()
    {
        StartGame();
        var enemy = OnlyEnemy();
        enemy.transform.position = new Vector3(1.5f, 0.4f, 14);
        MoveDirection.SetValue(enemy.GetComponent<EnemyMoveScript>(), Vector3.left);
        // Heading left from x 1.5, the enemy meets a wall within 30 frames. It stays right of x
        // 0.6, and its heading no longer points left.
        Run("1");
        Assert.Equal(Vector3.left, Heading(enemy));
        Run("30");
        Assert.True(enemy.transform.position.x > 0.6f);
        Assert.True(Heading(enemy).x >= 0f);
    }

    [Fact]
    public void InHardAnEnemyChasesAVisiblePlayerOnly()
    {
        StartGame(hard: true);
        foreach (var w in GameObject.FindGameObjectsWithTag("ob_wall")) Object.DestroyImmediate(w);
        var enemy = OnlyEnemy();
        enemy.transform.position = new Vector3(10, 0.4f, 10);
        Player.transform.position = new Vector3(14, 0.5f, 10);
        Run("5");
        Assert.True(Vector3.Dot(Heading(enemy), Vector3.right) > 0.9f);

        // A thin, deep cube tagged ob_wall placed between them blocks the view, and the enemy's
        // heading stops pointing at the player.
        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.tag = "ob_wall";
        wall.transform.position = new Vector3(12, 1, 10);
        wall.transform.localScale = new Vector3(0.5f, 2, 6);
        enemy.transform.position = new Vector3(10, 0.4f, 10);
        Run("5");
        Assert.True(Vector3.Dot(Heading(enemy), Vector3.right) < 0.1f);
    }
}
