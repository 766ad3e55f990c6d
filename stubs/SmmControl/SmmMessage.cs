// Stand-in for the SMM Control WhatsApp service: a message it accepted from an instance.
namespace SmmControl;

public sealed record SmmMessage(int Id, string InstanceId, string Number, string Message, DateTime AcceptedAtUtc);
