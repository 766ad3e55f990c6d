// Stand-in for the SMM Control WhatsApp service: the HTTP endpoints ClinicService calls
// (HealthyPlusPost.SMMControl), on 127.0.0.1 at the port given (0: a free one).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SmmControl;

public sealed class SmmControlServer : IAsyncDisposable
{
    private SmmControlServer(WebApplication app) => App = app;

    public WebApplication App { get; }
    public SmmControlState State { get; } = new();
    /// <summary>The address it listens on, e.g. http://127.0.0.1:5123.</summary>
    public string Url => App.Urls.First();

    public static async Task<SmmControlServer> StartAsync(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var server = new SmmControlServer(builder.Build());
        server.Map();
        await server.App.StartAsync();
        return server;
    }

    public async ValueTask DisposeAsync() => await App.DisposeAsync();

    private void Map()
    {
        App.MapPost("/api/instances", (HttpRequest r) =>
            Token(r) is { } token ? Results.Ok(new { instanceId = State.CreateInstance(token) }) : Rejected("Invalid access token."));
        App.MapGet("/api/instances/{id}/state", (string id, HttpRequest r) =>
            State.LinkState(id, Token(r)) is { } state ? Results.Ok(new { state }) : Rejected());
        App.MapPost("/api/instances/{id}/qr", (string id, HttpRequest r) => Qr(State.EnsureQr(id, Token(r))));
        App.MapGet("/api/instances/{id}/qr", (string id, HttpRequest r) => Qr(State.CurrentQr(id, Token(r))));
        App.MapPost("/api/instances/{id}/messages", (string id, SmmSendRequest body, HttpRequest r) =>
        {
            if (string.IsNullOrWhiteSpace(body.Number) || string.IsNullOrWhiteSpace(body.Message))
                return Results.Json(new { message = "number and message are required." }, statusCode: 400);
            var accepted = State.Send(id, Token(r), body.Number, body.Message, out var refusal);
            return accepted != null ? Results.Ok(new { id = accepted.Id })
                : refusal!.StartsWith("Invalid") ? Rejected() : Results.Json(new { message = refusal }, statusCode: 409);
        });
        App.MapGet("/api/ratings", (int? take, HttpRequest r) =>
            Token(r) is { } token ? Results.Ok(State.Ratings(token, take ?? 100)) : Rejected("Invalid access token."));
        App.MapGet("/api/ratings/stats", (HttpRequest r) =>
        {
            if (Token(r) is not { } token) return Rejected("Invalid access token.");
            var all = State.Ratings(token, int.MaxValue);
            return Results.Ok(new { total = all.Count, average = all.Count == 0 ? 0 : all.Average(x => x.Rating) });
        });
    }

    private static string? Token(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") && header.Length > 7 ? header[7..].Trim() : null;
    }

    private static IResult Qr((string State, string? Qr, string? Message)? answer) => answer is { } a
        ? Results.Ok(new { state = a.State, qrCodeBase64 = a.Qr, message = a.Message })
        : Rejected();

    private static IResult Rejected(string message = "Invalid access token or instance id.")
        => Results.Json(new { message }, statusCode: 401);
}
