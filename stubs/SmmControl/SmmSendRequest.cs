// Stand-in for the SMM Control WhatsApp service: the body of a send request.
namespace SmmControl;

public sealed record SmmSendRequest(string? Number, string? Message);
