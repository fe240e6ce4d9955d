/*
 * PC power schedule contract: a warning with a title, body and change event, options applied with
 * a string result, and calls to postpone, skip tonight, turn off now, test or cancel.
 */
using System;

namespace SalonCheckin.Services.Interfaces;

public interface IPcPowerService
{
    event EventHandler? WarningChanged;
    bool IsWarningVisible { get; }
    string WarningTitle { get; }
    string WarningBody { get; }

    void Start();
    void Stop();

    string Apply(PcPower.PcPowerOptions options);
    void Reload();

    void Postpone();
    void SkipTonight();
    void TurnOffNow();
    void TestInOneMinute();
    void CancelPending();

    void OpenWindowsAutoLogon();
    void OpenAssignedAccessSettings();
}
