// Stand-in for the SMM Control WhatsApp service: one instance (a WhatsApp number to link) of an account.
namespace SmmControl;

public sealed class SmmInstance
{
    public required string InstanceId { get; init; }
    public required string Token { get; init; }
    /// <summary>disconnected until a QR is asked for, then waiting, then connected once scanned.</summary>
    public string State { get; set; } = "disconnected";
    public string? QrCodeBase64 { get; set; }
}
