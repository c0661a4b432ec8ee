/*
 * Event data pairing a dropped TankGame with the key of its target drive; both are set once, at
 * construction.
 */
using ValdeRio.UI.ViewModels;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ValdeRio.UI.Views;

public sealed class TankDropEventArgs : EventArgs
{
    /// <summary>
    /// Both arguments are stored as given, with no null checks.
    /// </summary>
    public TankDropEventArgs(TankGame game, string targetDriveKey)
    {
        Game = game;
        TargetDriveKey = targetDriveKey;
    }

    public TankGame Game { get; }

    public string TargetDriveKey { get; }
}
