using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// Represents the metered status assessment of an active Windows network connection.
/// </summary>
/// <param name="IsConnected">True when an active network interface is present.</param>
/// <param name="IsMeteredOrHotspotLikely">True when the connection is metered, hotspot, cellular, or capped data.</param>
/// <param name="ActiveInterfaceName">The active network adapter name (e.g., "Wi-Fi", "Ethernet", "WWAN", "Hotspot").</param>
/// <param name="Reason">Plain-language explanation of the connection metered status.</param>
public sealed record NetworkConnectionAssessment(
    bool IsConnected,
    bool IsMeteredOrHotspotLikely,
    string ActiveInterfaceName,
    string Reason,
    string DetectionMethod = "Unknown");

/// <summary>
/// Analyzes the operating system’s active network connection.
/// Detects mobile 4G/LTE/5G tethering and hotspot links to flag connections as cost-sensitive metered traffic.
/// </summary>
public partial class NetworkCostMonitor
{
    private readonly ILogger<NetworkCostMonitor>? _instanceLogger;

    public NetworkCostMonitor(ILogger<NetworkCostMonitor>? logger = null)
    {
        _instanceLogger = logger;
    }

    /// <summary>
    /// Optional callback invoked with diagnostic detection logs.
    /// Used to inspect detection routes without requiring a logging framework.
    /// </summary>
    public static Action<string>? LogSink { get; set; }

    /// <summary>
    /// Optional ILogger instance used for diagnostic logging. If null, nothing is written to an ILogger.
    /// </summary>
    public static ILogger? Logger { get; set; }

    /// <summary>
    /// Windows Network List Manager COM Interface GUID for INetworkCostManager.
    /// Used to query native Windows API connection cost flags using late-bound COM activation.
    /// </summary>
    public static readonly Guid NetworkCostManagerInterfaceGuid = new("DCB00008-570F-4A9B-8D69-199FDBA5723B");

    /// <summary>
    /// Windows Network List Manager COM CoClass GUID for NetworkListManager.
    /// Used to instantiate the NetworkListManager COM class via CLSID late-binding.
    /// </summary>
    public static readonly Guid NetworkListManagerClassGuid = new("DCB00C01-570F-4A9B-8D69-199FDBA5723B");

    /// <summary>
    /// Windows Network List Manager class CLSID {DCB00C01-570F-4A9B-8D69-199FDBA5723B}.
    /// Used to instantiate the NetworkListManager COM class via late-binding.
    /// </summary>
    private static readonly Guid ClsidNetworkListManager = NetworkListManagerClassGuid;

    /// <summary>
    /// Gets the active detection method used during the last assessment.
    /// Possible values: "COM", "Registry", "Fallback", "None".
    /// </summary>
    public static string LastDetectionMethod { get; private set; } = "None";

    /// <summary>
    /// Log always calls Trace.WriteLine. If every listener was removed, this adds a default one so
    /// trace output still has a destination.
    /// </summary>
    static NetworkCostMonitor()
    {
        if (Trace.Listeners.Count == 0)
        {
            Trace.Listeners.Add(new DefaultTraceListener());
        }
    }

    /// <summary>
    /// LogSink and Logger are static, so they are shared by every instance. Each sink is optional
    /// and written independently of the others.
    /// </summary>
    private static void Log(string message)
    {
        LogSink?.Invoke(message);
        Logger?.LogInformation("{Message}", message);
        Trace.WriteLine(message);
    }

    /// <summary>
    /// Instance method to evaluate whether the current network is metered (delegates to static AssessCurrentNetwork).
    /// </summary>
    public bool IsConnectionMetered()
    {
        // The static assessment logs through Log regardless. The instance logger only adds a
        // summary line on top of that.
        var assessment = AssessCurrentNetwork();
        if (_instanceLogger != null)
        {
            _instanceLogger.LogInformation("COM NLM evaluated with method {Method}. Result: Metered={Result}",
                LastDetectionMethod, assessment.IsMeteredOrHotspotLikely);
        }
        return assessment.IsMeteredOrHotspotLikely;
    }

    /// <summary>
    /// Compiled regular expression pattern matching common hotspot, tethering, and cellular network names.
    /// </summary>
    [GeneratedRegex(@"\b(iphone|android|hotspot|tether|wwan|cellular|lte|5g|4g|mobile\s+broadband)\b", RegexOptions.IgnoreCase)]
    private static partial Regex HotspotRegex();

    /// <summary>
    /// Determines whether the operating system connection (Wi-Fi, Ethernet, Cellular, Hotspot) is metered/capped.
    /// </summary>
    /// <param name="manualTreatAsMetered">If true, immediately returns a metered assessment as a manual user override.</param>
    /// <returns>A network connection assessment.</returns>
    public static NetworkConnectionAssessment AssessCurrentNetwork(bool manualTreatAsMetered = false)
    {
        // The override returns before adapters are enumerated, so it reports a connected network
        // even when the machine is offline.
        if (manualTreatAsMetered)
        {
            LastDetectionMethod = "Fallback";
            Log("[NetworkCostMonitor] Detection method used: Fallback (Manual metered override)");
            return new NetworkConnectionAssessment(
                IsConnected: true,
                IsMeteredOrHotspotLikely: true,
                ActiveInterfaceName: "ManualOverride",
                Reason: "تم تفعيل خيار اعتبار الشبكة الحالية محدودة الباقة يدوياً. / Manual metered-network override is enabled.",
                DetectionMethod: "Fallback");
        }

        // Any exception below ends in the catch, which reports a connected, unmetered network.
        // Failures therefore err toward unmetered.
        try
        {
            var allAdapters = NetworkInterface.GetAllNetworkInterfaces();
            // Loopback and tunnel interfaces are excluded. A machine with only those interfaces up
            // is reported as offline.
            var activeAdapters = allAdapters
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up && 
                             ni.NetworkInterfaceType != NetworkInterfaceType.Loopback && 
                             ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .ToList();

            if (activeAdapters.Count == 0)
            {
                LastDetectionMethod = "Fallback";
                Log("[NetworkCostMonitor] Detection method used: Fallback (Offline)");
                return new NetworkConnectionAssessment(
                    IsConnected: false,
                    IsMeteredOrHotspotLikely: false,
                    ActiveInterfaceName: "Offline",
                    Reason: "No active network adapter detected.",
                    DetectionMethod: "Fallback");
            }

            // 1. Primary: Try Native COM NLM INetworkCostManager API (GetCost)
            if (TryQueryWindowsNetworkCostManager(out var cost, out var isMetered, out var reason))
            {
                // A successful COM query is final both ways. The adapter-name and registry checks
                // run only when COM is unavailable or its call fails.
                LastDetectionMethod = "COM";
                // The reported name is the first active adapter in enumeration order. GetCost is
                // queried with no destination address, so its flags are not tied to that adapter.
                var firstAdapter = activeAdapters.Count > 0 ? activeAdapters[0].Name : "WindowsNetwork";
                if (isMetered)
                {
                    Log($"[NetworkCostMonitor] Detection method used: COM (flags: 0x{cost:X8}, {reason})");
                    return new NetworkConnectionAssessment(
                        IsConnected: true,
                        IsMeteredOrHotspotLikely: true,
                        ActiveInterfaceName: firstAdapter,
                        Reason: $"Windows INetworkCostManager reports metered connection (Cost flags: 0x{cost:X8}, {reason}).",
                        DetectionMethod: "COM");
                }
                else
                {
                    Log($"[NetworkCostMonitor] Detection method used: COM (Authoritative unrestricted: {reason})");
                    return new NetworkConnectionAssessment(
                        IsConnected: true,
                        IsMeteredOrHotspotLikely: false,
                        ActiveInterfaceName: firstAdapter,
                        Reason: $"Windows INetworkCostManager reports unmetered/unrestricted connection ({reason}).",
                        DetectionMethod: "COM");
                }
            }

            // 2. Fallback: Check adapter types and hotspot SSID patterns
            foreach (var adapter in activeAdapters)
            {
                // The first active adapter that matches wins. Adapters later in the list are not
                // examined.
                if (IsAdapterMeteredOrHotspot(adapter.NetworkInterfaceType, adapter.Name, adapter.Description))
                {
                    LastDetectionMethod = "Fallback";
                    Log($"[NetworkCostMonitor] Detection method used: Fallback (Adapter '{adapter.Name}')");
                    return new NetworkConnectionAssessment(
                        IsConnected: true,
                        IsMeteredOrHotspotLikely: true,
                        ActiveInterfaceName: adapter.Name,
                        Reason: $"Adapter '{adapter.Name}' ({adapter.Description}) is marked as a metered/WWAN or hotspot connection.",
                        DetectionMethod: "Fallback");
                }
            }

            // 3. Fallback: Check Windows Media metered status via Registry
            var primaryAdapter = activeAdapters[0];
            // Only the first active adapter's type is looked up in the registry.
            if (IsWindowsMediaCostMetered(primaryAdapter.NetworkInterfaceType))
            {
                LastDetectionMethod = "Registry";
                Log($"[NetworkCostMonitor] Detection method used: Registry ({primaryAdapter.Name})");
                return new NetworkConnectionAssessment(
                    IsConnected: true,
                    IsMeteredOrHotspotLikely: true,
                    ActiveInterfaceName: primaryAdapter.Name,
                    Reason: $"Windows DefaultMediaCost marks '{primaryAdapter.Name}' ({primaryAdapter.NetworkInterfaceType}) as a metered connection.",
                    DetectionMethod: "Registry");
            }

            LastDetectionMethod = "Fallback";
            Log($"[NetworkCostMonitor] Detection method used: Fallback (Unrestricted {primaryAdapter.Name})");
            return new NetworkConnectionAssessment(
                IsConnected: true,
                IsMeteredOrHotspotLikely: false,
                ActiveInterfaceName: primaryAdapter.Name,
                Reason: $"Unrestricted Ethernet/Wi-Fi connection.",
                DetectionMethod: "Fallback");
        }
        catch
        {
            LastDetectionMethod = "Fallback";
            Log("[NetworkCostMonitor] Detection method used: Fallback (Exception encountered)");
            return new NetworkConnectionAssessment(
                IsConnected: true,
                IsMeteredOrHotspotLikely: false,
                ActiveInterfaceName: "Default",
                Reason: "Network status assumed standard.",
                DetectionMethod: "Fallback");
        }
    }

    /// <summary>
    /// INetworkCostManager COM Interface (Windows Network List Manager).
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetworkCostManager
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing. Method order must follow
        /// the COM vtable, so these declarations cannot be reordered.
        /// </summary>
        [System.Runtime.InteropServices.PreserveSig]
        int GetCost(out uint pCost, IntPtr pDestIPAddr);

        [System.Runtime.InteropServices.PreserveSig]
        int GetDataPlanStatus(IntPtr pDataPlanStatus, IntPtr pDestIPAddr);
    }

    /// <summary>
    /// Safely attempts to query the native Windows INetworkCostManager.GetCost API via late-bound COM activation.
    /// </summary>
    private static bool TryQueryWindowsNetworkCostManager(out uint cost, out bool isMetered, out string reason)
    {
        cost = 0;
        isMetered = false;
        reason = string.Empty;

        // On other platforms this returns false, so the caller falls through to the adapter-name
        // heuristics.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            var type = Type.GetTypeFromCLSID(ClsidNetworkListManager);
            if (type == null)
            {
                return false;
            }

            // Activation failures throw and are caught below. The pattern match performs the
            // QueryInterface for INetworkCostManager.
            var instance = Activator.CreateInstance(type);
            if (instance is not INetworkCostManager manager)
            {
                return false;
            }

            // A zero destination pointer asks for the machine-wide connection cost.
            int hr = manager.GetCost(out cost, IntPtr.Zero);
            // Any non-zero HRESULT counts as failure, including success codes other than S_OK.
            if (hr != 0)
            {
                return false;
            }

            const uint NLM_CONNECTION_COST_FIXED = 0x00000002;
            const uint NLM_CONNECTION_COST_VARIABLE = 0x00000004;
            const uint NLM_CONNECTION_COST_OVERDATALIMIT = 0x00010000;
            const uint NLM_CONNECTION_COST_CONGESTED = 0x00020000;
            const uint NLM_CONNECTION_COST_ROAMING = 0x00040000;
            const uint NLM_CONNECTION_COST_APPROACHINGDATALIMIT = 0x00080000;

            // Any listed flag makes the connection metered, even when the unrestricted bit is also
            // set. Example: 0x00040001 gives metered with reason "Roaming".
            uint meteredFlags = NLM_CONNECTION_COST_FIXED | NLM_CONNECTION_COST_VARIABLE |
                              NLM_CONNECTION_COST_OVERDATALIMIT | NLM_CONNECTION_COST_CONGESTED |
                              NLM_CONNECTION_COST_ROAMING | NLM_CONNECTION_COST_APPROACHINGDATALIMIT;

            if ((cost & meteredFlags) != 0)
            {
                isMetered = true;
                var activeFlags = new List<string>();
                if ((cost & NLM_CONNECTION_COST_FIXED) != 0) activeFlags.Add("Fixed");
                if ((cost & NLM_CONNECTION_COST_VARIABLE) != 0) activeFlags.Add("Variable");
                if ((cost & NLM_CONNECTION_COST_OVERDATALIMIT) != 0) activeFlags.Add("OverDataLimit");
                if ((cost & NLM_CONNECTION_COST_CONGESTED) != 0) activeFlags.Add("Congested");
                if ((cost & NLM_CONNECTION_COST_ROAMING) != 0) activeFlags.Add("Roaming");
                if ((cost & NLM_CONNECTION_COST_APPROACHINGDATALIMIT) != 0) activeFlags.Add("ApproachingDataLimit");
                reason = string.Join(", ", activeFlags);
            }
            else
            {
                isMetered = false;
                // Bit 0x1 is the unrestricted flag. Without it, e.g. cost 0, the reason becomes
                // "Standard (0x00000000)".
                reason = (cost & 0x00000001) != 0 ? "Unrestricted" : $"Standard (0x{cost:X8})";
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Determines whether the given adapter type, name, or description matches hotspot or tethering patterns.
    /// </summary>
    public static bool IsAdapterMeteredOrHotspot(NetworkInterfaceType type, string name, string description)
    {
        // WWAN adapter types count as metered whatever their name or description.
        if (type == NetworkInterfaceType.Wwanpp || type == NetworkInterfaceType.Wwanpp2)
        {
            return true;
        }

        // Matching uses word boundaries, so "My Hotspot" matches but "MyHotspot" and "Wi-Fi 5GHz"
        // do not.
        var combined = name + " " + description;
        return HotspotRegex().IsMatch(combined);
    }

    /// <summary>
    /// Determines whether the Windows system registry DefaultMediaCost key is set to a metered value for the adapter type.
    /// </summary>
    private static bool IsWindowsMediaCostMetered(NetworkInterfaceType adapterType)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkList\DefaultMediaCost");
            // A missing key means nothing is flagged by this check.
            if (key == null)
            {
                return false;
            }

            // Adapter types outside this mapping are never treated as metered here.
            string? subKey = adapterType switch
            {
                NetworkInterfaceType.Wireless80211 => "WiFi",
                NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet => "Ethernet",
                NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => "4G",
                _ => null
            };

            if (subKey is null)
            {
                return false;
            }

            var val = key.GetValue(subKey);
            // Only integer (DWORD) values are read. A value of 2 or more counts as metered, e.g. 1
            // → false and 2 → true.
            if (val is int intVal)
            {
                return intVal >= 2;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }
}
