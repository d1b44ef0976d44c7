/*
 * A locally stored marking with type, employee and company ids, UTC time, optional Wi-Fi SSID and
 * coordinates, and a Synced flag.
 */
namespace FlowIn.Models;

public class PendingRecord
{
    public string Type { get; set; } = "";
    public string EmployeeId { get; set; } = "";
    public string CompanyId { get; set; } = "";
    public DateTime TimestampUtc { get; set; }
    public string? WifiSsid { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public bool Synced { get; set; }
}
