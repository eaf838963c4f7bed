/*
 * Tests player movement and the follow camera. Directions are taken from the camera's right or
 * forward flattened to the ground, so each check holds whichever way the camera faces. CameraTests
 * measure the camera's distance and its flattened offset from the player.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class PlayerControlTests : SceneTest
{
    static Rigidbody Body => Player.GetComponent<Rigidbody>();
    static Transform Cam => Camera.main.transform;

    [Fact]
    public void HorizontalHopsAlongTheCamerasRight()
    {
        StartGame();
        Vector3 start = Player.transform.position;
        // Scaling by (1, 0, 1) drops the vertical part before normalizing, so a tilted camera
        // still gives a full-length ground direction.
        Vector3 right = Vector3.Scale(Cam.right, new Vector3(1, 0, 1)).normalized;
        string shown = Run("Horizontal=1 15");
        Vector3 moved = Player.transform.position - start;
        moved.y = 0;
        Assert.True(moved.magnitude > 0.5f);
        // The player must move at least 0.5 units over the ground, within about 25 degrees of the
        // camera's right.
        Assert.True(Vector3.Dot(moved.normalized, right) > 0.9f);
        Assert.Contains("sound seHop", shown);
    }

    [Fact]
    public void SpaceJumpsAndTheMenuHoldsTheChickStill()
    {
        StartGame();
        float ground = Player.transform.position.y;
        Assert.Contains("sound seJumpForPreview", Run("Space"));
        Run("5");
        Assert.True(Player.transform.position.y > ground + 0.2f);
        // 50 frames let the jump land before the menu opens. With the menu open, neither movement
        // nor Space shifts the player at all.
        Run("50");

        Run("JoystickButton7");
        Vector3 still = Player.transform.position;
        Run("Horizontal=1 20");
        Run("Space");
        Assert.Equal(still, Player.transform.position);
    }

    [Fact]
    public void DragAndSwipeSteerLikeTheKeys()
    {
        StartGame();
        Vector3 start = Player.transform.position;
        Vector3 right = Vector3.Scale(Cam.right, new Vector3(1, 0, 1)).normalized;
        Run("Mouse0 mouse=100,100");
        // Holding Mouse0 while the pointer moves 100 pixels right steers like Horizontal. A touch
        // moving 100 pixels up the screen steers along the camera's forward.
        Run("Mouse0 mouse=200,100 15");
        Assert.True(Vector3.Dot(Player.transform.position - start, right) > 0.5f);

        Run("20");
        start = Player.transform.position;
        Vector3 forward = Vector3.Scale(Cam.forward, new Vector3(1, 0, 1)).normalized;
        Run("touch=100,100");
        Run("touch=100,200 15");
        Assert.True(Vector3.Dot(Player.transform.position - start, forward) > 0.3f);
    }

    [Fact]
    public void SpeedIsCappedAndWallsStopTheChick()
    {
        StartGame();
        // The camera starts on +x looking toward -x: Vertical=1 walks toward -x.
        Run("Vertical=1");
        // A velocity of 30 toward -x is cut to a ground speed of 12 after one frame of input.
        Body.linearVelocity = new Vector3(-30, 0, 0);
        Run("Vertical=1");
        Assert.Equal(12f, new Vector3(Body.linearVelocity.x, 0, Body.linearVelocity.z).magnitude, 2);

        Run("Vertical=1 150");
        var p = Player.transform.position;
        Assert.True(p.x > 0.5f);
        foreach (var wall in GameObject.FindGameObjectsWithTag("ob_wall"))
        {
            Bounds b = wall.GetComponent<BoxCollider>().bounds;
            // Clamping the player's position into each wall's bounds gives the nearest point of
            // the box. Staying over 0.45 from every wall shows that 150 frames of walking left the
            // player outside all of them.
            Vector3 closest = new Vector3(Mathf.Clamp(p.x, b.min.x, b.max.x), Mathf.Clamp(p.y, b.min.y, b.max.y), Mathf.Clamp(p.z, b.min.z, b.max.z));
            Assert.True(Vector3.Distance(closest, p) > 0.45f);
        }
    }
}

public class CameraTests : SceneTest
{
    static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);

    [Fact]
    public void ScrollZoomsWithinBoundsAndTheStickOrbits()
    {
        StartGame();
        Transform cam = Camera.main.transform;
        float Distance() => Vector3.Distance(cam.position, Player.transform.position);
        Run("1");
        // The camera starts 6 units from the player. Scrolling in stops at 2 and scrolling out
        // stops at 15.
        Assert.Equal(6f, Distance(), 1);
        Run("Mouse_ScrollWheel=1 10");
        Assert.Equal(2f, Distance(), 1);
        Run("Mouse_ScrollWheel=-1 10");
        Assert.Equal(15f, Distance(), 1);

        Vector3 before = Flat(cam.position - Player.transform.position).normalized;
        Run("RightStickX=1 60");
        Vector3 after = Flat(cam.position - Player.transform.position).normalized;
        // A dot below 0.95 means the flattened direction turned by more than about 18 degrees.
        Assert.True(Vector3.Dot(before, after) < 0.95f);

        Run("JoystickButton7");
        Vector3 paused = cam.position;
        Run("RightStickX=1 Mouse_ScrollWheel=1 20");
        Assert.Equal(paused, cam.position);
    }

    [Fact]
    public void CameraSwingsBehindTheMovingPlayer()
    {
        StartWithoutEnemies();
        Transform cam = Camera.main.transform;
        foreach (var wall in GameObject.FindGameObjectsWithTag("ob_wall")) Object.DestroyImmediate(wall);
        // This dot is 1 when the camera's flattened offset lies exactly along the player's
        // flattened backward direction.
        float Behind() => Vector3.Dot(-Flat(Player.transform.forward).normalized, Flat(cam.position - Player.transform.position).normalized);
        Run("Horizontal=1 20");
        float before = Behind();
        Run("Vertical=1 40");
        // Sideways movement leaves the camera off to the side. Forward movement brings it to
        // within about 8 degrees of directly behind.
        Assert.True(before < 0.5f);
        Assert.True(Behind() > 0.99f);
    }
}
