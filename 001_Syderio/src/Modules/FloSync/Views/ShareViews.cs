/*
 * Declares types the FloSync views consume: a three-way delete choice, a sign-in service with a
 * Changed event, and getters and setters for tray icon and popup switches.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace Syderio.Modules.FloSync.Views;

public enum FloSyncDeleteChoice
{
    Cancel,
    StopSyncing,
    Delete,
}

public interface IFloSyncSignIn
{
    bool CanManage { get; }
    string SignedInText { get; }
    Task<string?> SignInAsync(Window owner);
    void SignOut();
    event EventHandler? Changed;
}

public interface IFloSyncTraySwitches
{
    bool ShowIcon { get; }
    bool Popups { get; }
    void SetShowIcon(bool on);
    void SetPopups(bool on);
}
