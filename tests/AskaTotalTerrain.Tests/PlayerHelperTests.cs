/*
 * Tests the player helpers: a deferred teleport with a hard-landing grace, the collider check that
 * finds what blocks a landing point, the world-space body built from the player's capsule, and
 * jump input that counts only on the frame of the press. Each test builds a fresh "helpers" world
 * through Host and moves time with Engine.
 */
using AskaShared.Game;
using SSSGame;
using SSSGame.Controllers;
using StandIn;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Xunit;

namespace AskaTotalTerrain.Tests;

public class PlayerHelperTests
{
    /// <summary>
    /// Builds a point on the ground surface, taking its height from GameWorld.GroundAt for the
    /// given x and z.
    /// </summary>
    private static Vector3 Ground(float x, float z) => new(x, GameWorld.GroundAt(x, z), z);

    [Fact]
    public void TeleportSetsThePlayerDownAboveThePointWithAHardLandingGrace()
    {
        var world = Host.World("helpers");
        var npc = new GameObject("Npc").AddComponent<Character>();
        Vector3 ground = Ground(50f, 60f), start = world.Player.transform.position;

        // A character that is not the player is refused, and the assert at the end shows it never
        // moves.
        Assert.False(PlayerTeleport.TryTeleportAbove(npc, ground));
        Assert.True(PlayerTeleport.TryTeleportAbove(world.Player, ground));
        // A second target asked for before a frame has run is refused, so the player still lands
        // on the first point.
        Assert.False(PlayerTeleport.TryTeleportAbove(world.Player, Ground(70f, 70f)));
        // The teleport only takes effect on the next frame.
        Assert.Equal(start, world.Player.transform.position);
        Engine.Frame();
        // The player is set down one unit above the requested ground point.
        Assert.Equal(ground + Vector3.up, world.Player.transform.position);
        Assert.Equal(Vector3.zero, npc.transform.position);

        var survival = world.Player.GetComponent<PlayerSurvival>();
        // The grace against a hard landing ends between 2.9 and 3.1 seconds after the teleport.
        Engine.Seconds(2.9f);
        Assert.True(survival.HardLandPrevented);
        Engine.Seconds(0.2f);
        Assert.False(survival.HardLandPrevented);
    }

    [Fact]
    public void LandingBlockerIsABoxInTheBodysSpaceNotItselfATriggerOrTheTerrain()
    {
        var world = Host.World("helpers");
        var body = PlayerBody.Of(world.Player.GetComponent<CapsuleCollider>());
        Vector3 ground = Ground(40f, 40f);
        // With nothing placed, the bare terrain at the point is not reported as a blocker.
        Assert.Null(PlayerTeleport.LandingBlocker(body, ground, world.Player.transform));

        // The player now stands on the point, so its own capsule overlaps the box, and together
        // with the trigger this shows neither one is counted.
        world.Player.transform.position = ground;
        new GameObject("Trigger") { transform = { position = ground + Vector3.up } }.AddComponent<BoxCollider>().isTrigger = true;
        Assert.Null(PlayerTeleport.LandingBlocker(body, ground, world.Player.transform));

        // A solid crate 1.5 units up sits inside the body's space and is returned as the blocker.
        var box = new GameObject("Crate") { transform = { position = ground + 1.5f * Vector3.up } }.AddComponent<BoxCollider>();
        Assert.Same(box, PlayerTeleport.LandingBlocker(body, ground, world.Player.transform));
    }

    [Fact]
    public void BodyIsTheCapsuleInWorldSpaceWithItsScale()
    {
        var capsule = new GameObject("Body") { transform = { position = new Vector3(1f, 2f, 3f), localScale = new Vector3(1f, 2f, 1f) } }
            .AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 1f, 0f);
        var body = PlayerBody.Of(capsule);
        // Worked trace: the centre (0,1,0) scaled by 2 on y lands at (1,4,3), the height 2 becomes
        // 4 and the radius stays 0.5, so the ends lie 1.5 below and above the centre, at 2.5 and
        // 5.5.
        Assert.Equal((new Vector3(1f, 2.5f, 3f), new Vector3(1f, 5.5f, 3f), 0.5f, 4f), (body.Bottom, body.Top, body.Radius, body.Height));

        capsule.transform.localScale = new Vector3(3f, 1f, 1f);
        body = PlayerBody.Of(capsule);
        // A scale of 3 on x makes the radius 1.5, and the height grows to 3, twice that radius, so
        // the bottom and top points meet at the centre (1,3,3).
        Assert.Equal((new Vector3(1f, 3f, 3f), new Vector3(1f, 3f, 3f), 1.5f, 3f), (body.Bottom, body.Top, body.Radius, body.Height));
    }

    [Fact]
    public void JumpIsPressedOnTheFrameOfThePressOnly()
    {
        bool early = true;
        // The probe reads the jump state while the scene is loading, which proves a fresh world
        // does not start with jump already pressed.
        UnityAction<Scene, LoadSceneMode> probe = (_, _) => early = JumpInput.PressedThisFrame();
        JumpInput.ResetForWorld();
        SceneManager.sceneLoaded += probe;
        Host.World("helpers");
        SceneManager.sceneLoaded -= probe;
        Assert.False(early);

        // A press counts on its own frame, and after Engine.Frame it no longer does.
        InputManager.controls.m_LandCharacter_Jump.Press();
        Assert.True(JumpInput.PressedThisFrame());
        Engine.Frame();
        Assert.False(JumpInput.PressedThisFrame());
    }
}
