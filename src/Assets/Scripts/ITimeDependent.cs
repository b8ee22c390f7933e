/*
 * Contract for objects told about game time ticks, hour and day changes, and pause or resume.
 */
using System;

public interface ITimeDependent
{
    void OnTimeUpdate(DateTime newTime);
    void OnHourUpdate(DateTime newTime);
    void OnDayUpdate(DateTime newTime);
    void OnPause();
    void OnResume();
}
