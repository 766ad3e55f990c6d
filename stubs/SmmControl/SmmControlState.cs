// Stand-in for the SMM Control WhatsApp service: its state, kept in memory. An account is its
// access token; an instance answers only to the token it was created with.
using QRCoder;

namespace SmmControl;

public sealed class SmmControlState
{
    private readonly object gate = new();
    private readonly List<SmmInstance> instances = new();
    private readonly List<SmmMessage> messages = new();
    private readonly List<SmmRating> ratings = new();

    public string CreateInstance(string token)
    {
        lock (gate)
        {
            var instance = new SmmInstance { InstanceId = Guid.NewGuid().ToString("N"), Token = token };
            instances.Add(instance);
            return instance.InstanceId;
        }
    }

    /// <summary>The instance's link state, or null when the token does not own it.</summary>
    public string? LinkState(string instanceId, string? token)
    {
        lock (gate) return Find(instanceId, token)?.State;
    }

    /// <summary>A connected instance stays connected; any other gets a fresh pairing QR and waits for its scan.</summary>
    public (string State, string? Qr, string? Message)? EnsureQr(string instanceId, string? token)
    {
        lock (gate)
        {
            var instance = Find(instanceId, token);
            if (instance == null) return null;
            if (instance.State != "connected")
            {
                var pairing = $"smm-pair:{instance.InstanceId}:{Guid.NewGuid():N}";
                instance.QrCodeBase64 = Convert.ToBase64String(PngByteQRCodeHelper.GetQRCode(pairing, QRCodeGenerator.ECCLevel.M, 4));
                instance.State = "waiting";
            }
            return Current(instance);
        }
    }

    public (string State, string? Qr, string? Message)? CurrentQr(string instanceId, string? token)
    {
        lock (gate)
        {
            var instance = Find(instanceId, token);
            return instance == null ? null : Current(instance);
        }
    }

    /// <summary>What the phone does when it scans the QR shown: links the waiting instance. False when no QR is shown.</summary>
    public bool Scan(string instanceId)
    {
        lock (gate)
        {
            var instance = instances.FirstOrDefault(i => i.InstanceId == instanceId && i.State == "waiting");
            if (instance == null) return false;
            instance.State = "connected";
            instance.QrCodeBase64 = null;
            return true;
        }
    }

    /// <summary>Accepts a message from a connected instance; otherwise says why not.</summary>
    public SmmMessage? Send(string instanceId, string? token, string number, string message, out string? refusal)
    {
        lock (gate)
        {
            var instance = Find(instanceId, token);
            refusal = instance == null ? "Invalid access token or instance id."
                : instance.State != "connected" ? "Instance is not connected to WhatsApp." : null;
            if (refusal != null) return null;
            var accepted = new SmmMessage(messages.Count + 1, instanceId, number, message, DateTime.UtcNow);
            messages.Add(accepted);
            return accepted;
        }
    }

    public IReadOnlyList<SmmMessage> Messages
    {
        get { lock (gate) return messages.ToList(); }
    }

    /// <summary>A patient's reply rating a message of the instance.</summary>
    public void Rate(string instanceId, string mobile, int rating, string? comment)
    {
        lock (gate) ratings.Add(new SmmRating(instanceId, mobile, rating, comment, DateTime.UtcNow));
    }

    /// <summary>Ratings of the token's instances, newest first.</summary>
    public List<SmmRating> Ratings(string token, int take)
    {
        lock (gate)
        {
            var owned = instances.Where(i => i.Token == token).Select(i => i.InstanceId).ToHashSet();
            return ratings.Where(r => owned.Contains(r.InstanceId)).OrderByDescending(r => r.CreatedAtUtc).Take(take).ToList();
        }
    }

    private SmmInstance? Find(string instanceId, string? token)
        => instances.FirstOrDefault(i => i.InstanceId == instanceId && i.Token == token);

    private static (string, string?, string?) Current(SmmInstance instance) => instance.State switch
    {
        "waiting" => ("waiting", instance.QrCodeBase64, "Scan the QR code with WhatsApp."),
        "connected" => ("connected", null, "WhatsApp is connected."),
        _ => (instance.State, null, "No QR code was asked for yet.")
    };
}
