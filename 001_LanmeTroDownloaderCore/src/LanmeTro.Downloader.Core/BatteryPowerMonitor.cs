using System;
using System.Runtime.InteropServices;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// Power source of the machine. <see cref="BatteryPercent"/> is -1 when no battery charge is known.
/// </summary>
public sealed record BatteryPowerStatus(bool HasBattery, bool IsOnBatteryPower, int BatteryPercent);

/// <summary>
/// Reads the battery state (GetSystemPowerStatus on Windows)
/// so that new downloads can be held while the machine runs on a low battery.
/// </summary>
public static class BatteryPowerMonitor
{
    /// <summary>
    /// True when pausing is enabled and the machine runs on battery at or below <paramref name="thresholdPercent"/>.
    /// A machine without a battery never asks to pause.
    /// </summary>
    public static bool ShouldPauseForLowBattery(bool pauseOnLowBattery, int thresholdPercent, out BatteryPowerStatus status)
    {
        status = GetStatus();
        return pauseOnLowBattery && status.HasBattery && status.IsOnBatteryPower
            && status.BatteryPercent >= 0 && status.BatteryPercent <= thresholdPercent;
    }

    /// <summary>Reads the current power source; reports no battery off Windows.</summary>
    public static BatteryPowerStatus GetStatus() =>
        OperatingSystem.IsWindows() ? ReadWindowsStatus() : new BatteryPowerStatus(false, false, -1);

    private static BatteryPowerStatus ReadWindowsStatus()
    {
        if (!GetSystemPowerStatus(out var power)) return new BatteryPowerStatus(false, false, -1);
        // BatteryFlag 128 = no system battery, 255 = unknown; ACLineStatus 0 = offline; BatteryLifePercent 255 = unknown.
        var hasBattery = power.BatteryFlag != 128 && power.BatteryFlag != 255;
        return new BatteryPowerStatus(hasBattery, hasBattery && power.ACLineStatus == 0,
            power.BatteryLifePercent == 255 ? -1 : power.BatteryLifePercent);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
}
