/*
 * Checks TimeControl one behaviour per test: scale ranges, timed effects, restore, the
 * ScaleChanged event, player speeds, host publishing and client following. The constructor quits
 * the engine, sets the physics step, clears the room and master role, then reloads the plug-in.
 * Most checks go through After, so each one reads timeScale after the plug-in has had a frame to
 * act on the call.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace brametia.TimeControl.Tests
{
    // All state is static: each test quits the engine, then loads the plug-in afresh.
    public class TimeControlTests
    {
        private const string Key = "brametia.TimeControl.Scale";
        // The game's own physics step, not the stand-in's default.
        private const float Step = 0.0125f;

        public TimeControlTests()
        {
            Engine.Quit();
            // Restore and Quit bring fixedDeltaTime back to this value, as later tests check.
            Time.fixedDeltaTime = Step;
            PhotonNetwork.CurrentRoom = null;
            PhotonNetwork.IsMasterClient = false;
            Load();
        }

        private static void Load() { new GameObject("BepInEx_Manager").AddComponent<Plugin>(); }

        // Makes a call, then a frame of one real second.
        private static float After(Action call)
        {
            call();
            Engine.Frame(1f);
            return Time.timeScale;
        }

        [Fact]
        public void CallsOnlyWarnUntilThePluginIsLoaded()
        {
            Engine.Quit();
            var console = Console.Out;
            var log = new System.IO.StringWriter();
            Console.SetOut(log);
            // Before Load, Apply changes nothing and the scale stays at 1.
            Assert.Equal(1f, After(() => TimeControl.Apply(0.5f)));
            Load();
            Console.SetOut(console);
            Assert.Contains("Warning: [TimeControl]", log.ToString());
            Assert.Contains("TimeControlLib 0.1.0", log.ToString());
            Assert.Equal(0.5f, After(() => TimeControl.Apply(0.5f)));
        }

        [Fact]
        public void SlowAndFastSetTheScaleWithinTheirRanges()
        {
            Assert.Equal(0.5f, After(() => TimeControl.Slow(0.5f)));
            // fixedDeltaTime scales with timeScale: 0.5 × 0.0125 = 0.00625.
            Assert.Equal(Step / 2, Time.fixedDeltaTime);
            Assert.True(TimeControl.IsActive);
            Assert.Equal(0.5f, TimeControl.CurrentScale);
            // Slow caps at 0.95, Fast keeps within 1.05 and 4, and Apply goes no lower than 0.05.
            Assert.Equal(0.95f, After(() => TimeControl.Slow(0.99f)));
            Assert.Equal(1.05f, After(() => TimeControl.Fast(1.01f)));
            Assert.Equal(4f, After(() => TimeControl.Fast(9f)));
            Assert.Equal(0.05f, After(() => TimeControl.Apply(0f)));
            After(() => TimeControl.Apply(1f));
            Assert.False(TimeControl.IsActive);
        }

        [Fact]
        public void TimedEffectEndsAfterItsRealSeconds()
        {
            Assert.Equal(0.5f, After(() => TimeControl.Slow(0.5f, 2f)));
            // The first one-second frame leaves one of the two seconds, and the second frame uses
            // it up, so the scale is back to 1.
            Assert.Equal(1f, After(() => { }));
        }

        [Fact]
        public void RestoreReturnsToNormal()
        {
            After(() => TimeControl.Fast(2f));
            Assert.Equal(1f, After(() => TimeControl.Restore()));
            Assert.Equal(Step, Time.fixedDeltaTime);
            // Then the game's own pause stands.
            Assert.Equal(0f, After(() => Time.timeScale = 0f));
        }

        [Fact]
        public void ScaleChangedFiresEachFramePastAThrowingSubscriber()
        {
            var seen = new List<float>();
            Action<float> record = s => seen.Add(s);
            Action<float> fail = s => { throw new Exception(); };
            TimeControl.ScaleChanged += record;
            TimeControl.ScaleChanged += fail;
            After(() => TimeControl.Slow(0.5f));
            After(() => { });
            TimeControl.ScaleChanged -= record;
            TimeControl.ScaleChanged -= fail;
            // Two values over two frames: the event fires each frame even when the scale is
            // unchanged, and a throwing subscriber does not stop it.
            Assert.Equal(new[] { 0.5f, 0.5f }, seen);
        }

        [Fact]
        public void PlayerKeepsRealTimeSpeedsOnlyInSlowMotion()
        {
            var pc = new GameObject("Player").AddComponent<PlayerController>();
            pc.MoveSpeed = 4f; pc.SprintSpeed = 6f; pc.CrouchSpeed = 2f;
            After(() => TimeControl.Slow(0.5f));
            After(() => { });
            // At scale 0.5 each speed is divided by the scale, 4 / 0.5 = 8; under Fast the speeds
            // stay at their base values.
            Assert.Equal(new[] { 8f, 12f, 4f }, new[] { pc.MoveSpeed, pc.SprintSpeed, pc.CrouchSpeed });
            After(() => TimeControl.Restore());
            After(() => TimeControl.Fast(2f));
            Assert.Equal(new[] { 4f, 6f, 2f }, new[] { pc.MoveSpeed, pc.SprintSpeed, pc.CrouchSpeed });
        }

        [Fact]
        public void HostPublishesTheScaleToTheRoom()
        {
            var props = (PhotonNetwork.CurrentRoom = new Room()).CustomProperties;
            PhotonNetwork.IsMasterClient = true;
            TimeControl.Apply(0.5f, 1f);
            Assert.Equal(0.5f, props[Key]);
            // With false the call does not publish, so the room keeps 0.5.
            TimeControl.Fast(2f, 1f, false);
            Assert.Equal(0.5f, props[Key]);
            After(() => { });
            // A one-second frame ends both timed effects, and the room reads 1 again.
            Assert.Equal(1f, props[Key]);
        }

        [Fact]
        public void ClientFollowsTheRoomFloatAndElseNormal()
        {
            var props = (PhotonNetwork.CurrentRoom = new Room()).CustomProperties;
            // As a client, a float in the room sets the scale after one frame.
            Assert.Equal(0.5f, After(() => props[Key] = 0.5f));
            Assert.True(TimeControl.IsActive);
            Assert.Equal(1f, After(() => props.Remove(Key)));
            props[Key] = "0.5";
            // A string is not taken as a scale, and the client's own Fast does not take effect, so
            // the scale stays 1 and the property is left unchanged.
            Assert.Equal(1f, After(() => TimeControl.Fast(3f)));
            Assert.Equal("0.5", props[Key]);
        }

        [Fact]
        public void QuitLeavesNormalTime()
        {
            After(() => TimeControl.Slow(0.5f));
            Engine.Quit();
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(Step, Time.fixedDeltaTime);
        }
    }
}
