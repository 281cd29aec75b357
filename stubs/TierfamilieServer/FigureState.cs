// Stand-in for the account server: the figures of an account as the client's FiguresApi reads
// them (FigureJob, FigurePhoto, FigureCheck, FigureLimits), the month's count, and how a running
// step ends: at the next read of the figure, the check decodes the photos and the drawing
// stand-in (FigureDrawing) makes the pictures.

using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Tierfamilie.Core.Account;
using Tierfamilie.Core.Art;

namespace TierfamilieServer;

public sealed partial class UserAccount
{
    public FigureState Figures { get; } = new();
}

/// <summary>The figures of one account and how many this month has made.</summary>
public sealed class FigureState
{
    /// <summary>Figures a month may make, and previews (the first and redraws) a figure may have.</summary>
    public const int MonthMax = 2, PreviewsMax = 3;
    /// <summary>Good photos a check needs.</summary>
    public const int MinPhotos = 3;

    /// <summary>The figures, newest first.</summary>
    public List<FigureRecord> All { get; } = [];

    /// <summary>Figures counted per month (<c>yyyy-MM</c>, UTC): a figure counts with its first
    /// preview, and still counts once it is discarded.</summary>
    public Dictionary<string, int> Counted { get; } = [];

    public static string Month(long now) => DateTimeOffset.FromUnixTimeMilliseconds(now).ToString("yyyy-MM", CultureInfo.InvariantCulture);

    /// <summary>When the next month begins, in Unix milliseconds.</summary>
    public static long ResetAt(long now)
    {
        var t = DateTimeOffset.FromUnixTimeMilliseconds(now);
        return new DateTimeOffset(t.Year, t.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(1).ToUnixTimeMilliseconds();
    }

    public int Used(long now) => Counted.GetValueOrDefault(Month(now));

    /// <summary>Whether a preview or moves are being drawn for a figure of this account.</summary>
    public bool Drawing => All.Any(f => f.Status is FigureStatus.Preview or FigureStatus.Moves);

    /// <summary>The stand-in's drawing never pauses.</summary>
    public JsonObject Limits(long now) => new()
    {
        ["month"] = new JsonObject { ["used"] = Used(now), ["max"] = MonthMax, ["resetAt"] = ResetAt(now) },
        ["running"] = All.Any(f => FigureStatus.Running(f.Status)),
        ["paused"] = false,
    };
}

/// <summary>A photo sent for a figure.</summary>
public sealed class StoredPhoto
{
    public string Id { get; } = ServerState.NewId("p_");
    public required byte[] Jpeg { get; init; }
    public string Hash => Convert.ToHexString(SHA256.HashData(Jpeg));
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>Null until checked.</summary>
    public bool? Ok { get; set; }
    public List<string> Problems { get; } = [];

    public JsonObject ToJson()
    {
        var json = new JsonObject
        {
            ["id"] = Id, ["width"] = Width, ["height"] = Height,
            ["problems"] = new JsonArray([.. Problems.Select(p => (JsonNode)p)]), ["warnings"] = new JsonArray(),
        };
        if (Ok is { } ok) json["ok"] = ok;
        return json;
    }
}

/// <summary>One figure: its photos, where it stands, and the pictures drawn so far.</summary>
public sealed class FigureRecord
{
    public string Id { get; } = ServerState.NewId("f_");
    public required string Species { get; init; }
    public required string Name { get; init; }
    /// <summary>The pet it is made for; null for a new pet, which moves in on accepting.</summary>
    public string? Pet { get; init; }
    public string Status { get; set; } = FigureStatus.Draft;
    public List<StoredPhoto> Photos { get; } = [];
    public JsonObject? Check { get; set; }
    public int PreviewsUsed { get; set; }
    /// <summary>Rises with each finished set of moves; the package is asked for by it.</summary>
    public int Version { get; set; }
    public bool Mail { get; set; } = true;
    public long? ExpiresAt { get; set; }
    /// <summary>The moves drawn, by file name.</summary>
    public List<string> Ready { get; } = [];
    /// <summary>The pictures drawn, as PNG, by name: vorschau and the strips of the moves.</summary>
    public Dictionary<string, byte[]> Pictures { get; } = [];
    public List<(string Reason, string? Text)> Reports { get; } = [];

    public bool IsDog => Species == "hund";

    /// <summary>How long a finished figure waits to be accepted.</summary>
    const long KeepMs = 30L * 24 * 60 * 60 * 1000;

    /// <summary>Ends a running step, as a read of the figure does.</summary>
    public void Advance(long now)
    {
        switch (Status)
        {
            case FigureStatus.Checking:
                foreach (var photo in Photos)
                {
                    photo.Problems.Clear();
                    photo.Ok = FigureDrawing.Decode(photo.Jpeg) is not null;
                    if (photo.Ok == false) photo.Problems.Add("dateityp");
                }
                int valid = Photos.Count(p => p.Ok == true);
                Check = new JsonObject
                {
                    ["ok"] = valid >= FigureState.MinPhotos, ["valid"] = valid, ["species"] = Species,
                    ["problems"] = valid >= FigureState.MinPhotos ? new JsonArray() : new JsonArray("zu_wenige_fotos"),
                };
                Status = FigureStatus.Checked;
                break;
            case FigureStatus.Preview:
                Draw([AnimKind.Idle, AnimKind.Walk]);
                Status = FigureStatus.PreviewReady;
                break;
            case FigureStatus.Moves:
                Draw(Moves);
                Ready.Clear();
                Ready.AddRange(Moves.Select(k => k.FileName()));
                Version++;
                ExpiresAt = now + KeepMs;
                Status = FigureStatus.Ready;
                break;
        }
    }

    /// <summary>The moves a figure of its species gets: the dogs' own ones only for a dog.</summary>
    public IReadOnlyList<AnimKind> Moves => [.. Enum.GetValues<AnimKind>().Where(k => IsDog || k < AnimKind.Wag)];

    /// <summary>The pictures, from the first photo that decodes (the check let only such through).</summary>
    void Draw(IEnumerable<AnimKind> moves)
    {
        var frame = FigureDrawing.Figure(Photos.Select(p => FigureDrawing.Decode(p.Jpeg)).First(i => i is not null)!);
        Pictures["vorschau"] = FigureDrawing.Png(frame, FigureDrawing.Frame);
        var strip = FigureDrawing.Png(FigureDrawing.Strip(frame), FigureDrawing.Frame * FigureDrawing.Frames);
        foreach (var move in moves) Pictures[move.FileName()] = strip;
    }

    public JsonObject ToJson()
    {
        var json = new JsonObject
        {
            ["id"] = Id, ["species"] = Species, ["name"] = Name, ["pet"] = Pet, ["status"] = Status,
            ["waiting"] = false, ["mail"] = Mail,
            ["photos"] = new JsonArray([.. Photos.Select(p => (JsonNode)p.ToJson())]),
            ["previews"] = new JsonObject { ["used"] = PreviewsUsed, ["max"] = FigureState.PreviewsMax },
            ["version"] = Version,
            ["ready"] = new JsonArray([.. Ready.Select(r => (JsonNode)r)]), ["missing"] = new JsonArray(),
        };
        if (Check is not null) json["check"] = Check.DeepClone();
        if (Status == FigureStatus.Moves) json["progress"] = new JsonObject { ["done"] = 0, ["total"] = Moves.Count };
        if (Status is FigureStatus.Ready or FigureStatus.Accepted) json["progress"] = new JsonObject { ["done"] = Moves.Count, ["total"] = Moves.Count };
        if (ExpiresAt is { } at && Status == FigureStatus.Ready) json["expiresAt"] = at;
        return json;
    }
}
