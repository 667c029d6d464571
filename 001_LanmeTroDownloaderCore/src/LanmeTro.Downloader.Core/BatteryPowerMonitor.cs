using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// Power source of the machine. <see cref="BatteryPercent"/> is -1 when no battery charge is known.
/// </summary>
public sealed record BatteryPowerStatus(bool HasBattery, bool IsOnBatteryPower, int BatteryPercent);

/// <summary>
/// Reads the battery state (GetSystemPowerStatus on Windows, /sys/class/power_supply on Linux)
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

    /// <summary>Reads the current power source; reports no battery where it cannot be read.</summary>
    public static BatteryPowerStatus GetStatus()
    {
        try
        {
            if (OperatingSystem.IsWindows()) return ReadWindowsStatus();
            if (OperatingSystem.IsLinux()) return ReadLinuxStatus("/sys/class/power_supply");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ExternalException)
        {
        }
        return new BatteryPowerStatus(false, false, -1);
    }

    private static BatteryPowerStatus ReadWindowsStatus()
    {
        if (!GetSystemPowerStatus(out var power)) return new BatteryPowerStatus(false, false, -1);
        // BatteryFlag 128 = no system battery, 255 = unknown; ACLineStatus 0 = offline; BatteryLifePercent 255 = unknown.
        var hasBattery = power.BatteryFlag != 128 && power.BatteryFlag != 255;
        return new BatteryPowerStatus(hasBattery, hasBattery && power.ACLineStatus == 0,
            power.BatteryLifePercent == 255 ? -1 : power.BatteryLifePercent);
    }

    private static BatteryPowerStatus ReadLinuxStatus(string powerSupplyFolder)
    {
        if (!Directory.Exists(powerSupplyFolder)) return new BatteryPowerStatus(false, false, -1);
        var battery = Directory.GetDirectories(powerSupplyFolder)
            .FirstOrDefault(x => ReadValue(x, "type") == "Battery" && File.Exists(Path.Combine(x, "capacity")));
        if (battery is null) return new BatteryPowerStatus(false, false, -1);
        var percent = int.TryParse(ReadValue(battery, "capacity"), out var capacity) ? capacity : -1;
        return new BatteryPowerStatus(true, ReadValue(battery, "status") == "Discharging", percent);
    }

    private static string? ReadValue(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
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
