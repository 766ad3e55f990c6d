// Stand-in for the SMM Control WhatsApp service: a rating a patient replied to an instance with.
namespace SmmControl;

public sealed record SmmRating(string InstanceId, string Mobile, int Rating, string? Comment, DateTime CreatedAtUtc);
