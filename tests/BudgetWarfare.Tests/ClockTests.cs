/*
 * Registers two counting recorders with the clock, runs 96 quarter-second frames at speed 4, and
 * checks each notification count; one recorder unregisters itself during its first step.
 */
using System;
using UnityEngine;
using Xunit;

namespace BudgetWarfare.Tests
{
    // The game clock's notifications to the systems that depend on time.
    public class ClockTests
    {
        private class Recorder : ITimeDependent
        {
            public int steps, hours, days, pauses, resumes;
            public bool leaveAtOnce;

            public void OnTimeUpdate(DateTime newTime)
            {
                steps++;
                if (leaveAtOnce)
                    GameTimeManager.Instance.UnregisterTimeDependent(this);
            }

            public void OnHourUpdate(DateTime newTime) => hours++;
            public void OnDayUpdate(DateTime newTime) => days++;
            public void OnPause() => pauses++;
            public void OnResume() => resumes++;
        }

        [Fact]
        public void EveryStepHourAndDayIsToldEvenWhenASystemLeavesDuringTheStep()
        {
            Engine.Reset();
            GameTimeManager clock = new GameObject("GameManagers").AddComponent<GameTimeManager>();
            Recorder leaver = new Recorder { leaveAtOnce = true };
            Recorder recorder = new Recorder();
            clock.RegisterTimeDependent(leaver);
            clock.RegisterTimeDependent(recorder);
            clock.SetSpeedLevel(4);

            clock.Resume();
            // The 96 frames give 96 steps and 24 hour notices, four steps an hour, crossing one
            // day boundary.
            for (int frame = 0; frame < 96; frame++)
                Engine.Step(0.25f);
            clock.Pause();

            Assert.Equal(new DateTime(1066, 1, 2, 6, 0, 0), clock.CurrentGameTime);
            // The leaver gets one step, and its leaving mid-loop still lets the other recorder
            // receive every step.
            Assert.Equal(1, leaver.steps);
            Assert.Equal((96, 24, 1, 1, 1), (recorder.steps, recorder.hours, recorder.days, recorder.pauses, recorder.resumes));
        }
    }
}
