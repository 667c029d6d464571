using System.Net.NetworkInformation;
using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public class NetworkCostMonitorTests
{
    [Theory]
    [InlineData(NetworkInterfaceType.Wwanpp, "Cellular", "", true)]
    [InlineData(NetworkInterfaceType.Wireless80211, "John's iPhone", "Intel Wi-Fi 6 AX201", true)]
    [InlineData(NetworkInterfaceType.Wireless80211, "Wi-Fi", "Intel 5GHz adapter", false)]
    public void IsAdapterMeteredOrHotspot_spots_cellular_and_tethered_adapters(NetworkInterfaceType type, string name, string description, bool metered) =>
        Assert.Equal(metered, NetworkCostMonitor.IsAdapterMeteredOrHotspot(type, name, description));

    [Fact]
    public void AssessCurrentNetwork_honours_the_manual_metered_setting() =>
        Assert.True(NetworkCostMonitor.AssessCurrentNetwork(true).IsMeteredOrHotspotLikely);
}
