/*
 * Tests the figure rules. FigureFlow.StepFor maps a job's status to the wizard step it resumes at.
 * Two FigureFlow windows share one FigureService job against the in-process StandIn server, so
 * photo limits can be checked across windows. FigureCache writes, rejects and prunes unpacked
 * figure folders. A figure accepted for a new pet ends up on that new pet's id.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Tierfamilie.Core.Account;
using Tierfamilie.Core.Art;
using Tierfamilie.Core.Model;
using Tierfamilie.Tests.Server;
using Xunit;

namespace Tierfamilie.Tests.Figures;

/// <summary>The rules the figure jobs rest on: where a figure's status leads the wizard, the limits
/// on photos, and the cache of unpacked figures.</summary>
public class FigureRuleTests
{
    /// <summary>
    /// Each plain status has its own step. "fehler" resumes at the step named by Retry, and falls
    /// back to Photos when Retry is null.
    /// </summary>
    [Theory]
    [InlineData("entwurf", null, FigureStep.Photos)]
    [InlineData("pruefen", null, FigureStep.Check)]
    [InlineData("vorschau", null, FigureStep.Preview)]
    [InlineData("bewegungen", null, FigureStep.Moves)]
    [InlineData("fertig", null, FigureStep.Done)]
    [InlineData("fehler", "pruefen", FigureStep.Check)]
    [InlineData("fehler", "vorschau", FigureStep.Preview)]
    [InlineData("fehler", "bewegungen", FigureStep.Moves)]
    [InlineData("fehler", null, FigureStep.Photos)]
    public void EachStatusResumesAtItsStep(string status, string? retry, FigureStep step)
        => Assert.Equal(step, FigureFlow.StepFor(new FigureJob { Status = status, Retry = retry }));

    [Fact]
    public async Task PhotosAreRefusedBeyondTenTwiceOrTooSmallAndOnlyTheCountIsFinal()
    {
        await using var server = await StandIn.Start();
        var settings = new AppSettings { FigureConsent = true };
        var service = new FigureService(await server.SignIn("du@example.com", "Laptop", settings));
        var laptop = FigureFlow.ForNew(service, settings);
        laptop.ChooseNew("katze");
        laptop.SetName("Mira");
        await laptop.ChoosePhotos();
        // Eleven distinct 90-pixel JPEGs. The red channel is 20 * i, running from 0 to 200, so no
        // two photos share bytes.
        var photos = Enumerable.Range(0, 11).Select(i => Photos.Jpeg((byte)(20 * i), 90, 90)).ToArray();

        foreach (var photo in photos[..8]) laptop.Add("foto.jpg", photo);
        // Adding the first photo a second time is refused as Twice and leaves eight photos.
        Assert.Equal(FigureText.Twice, laptop.Add("foto.jpg", photos[0]));
        // A 64-pixel photo. The later asserts show it refused as TooSmall but retryable.
        laptop.Add("klein.jpg", Photos.Jpeg(1, 2, 3, side: 64));
        await laptop.UploadPending();
        // Meanwhile a second window on the same figure fills it up.
        var other = FigureFlow.Resume(service, settings, laptop.Job!);
        foreach (var photo in photos[8..10]) other.Add("foto.jpg", photo);
        await other.UploadPending();
        laptop.Add("foto.jpg", photos[10]);
        await laptop.UploadPending();

        // The second flow refuses the eleventh photo at once with TooMany.
        Assert.Equal(FigureText.TooMany, other.Add("foto.jpg", photos[10]));
        var small = Assert.Single(laptop.Pending, p => p.FileName == "klein.jpg");
        Assert.Equal((FigureText.TooSmall, true), (small.Error, small.CanRetry));
        var eleventh = Assert.Single(laptop.Pending, p => p.FileName == "foto.jpg");
        // The laptop's eleventh photo, added before it learned of the count, fails on upload as
        // TooMany with CanRetry false. The count refusal is final, while the too-small one can be
        // retried.
        Assert.Equal((FigureText.TooMany, false), (eleventh.Error, eleventh.CanRetry));
    }

    [Fact]
    public void CacheWritesWholeFoldersKeepsTheOldOnABadPackageAndPrunesTheUnreferenced()
    {
        using var data = new TempData();
        var cache = new FigureCache(Path.Combine(data.Dir, "Figuren"));
        var (mira, old) = (new FigureRef("f_mira", 2), new FigureRef("f_mira", 1));
        // Four bytes as base64, used as the contents of each strip.
        string png = Convert.ToBase64String([137, 80, 78, 71]);
        // Besides a valid walk strip, the package has an extra "note" key, a strip named "../weg"
        // and a strip whose value is a number. The asserts below show only walk.png is written,
        // and sprite.json keeps just species, frameWidth and fps.
        var package = JsonDocument.Parse($$"""
            { "species": "katze", "frameWidth": 32, "fps": { "walk": 8 }, "note": "x",
              "strips": { "walk": "{{png}}", "../weg": "{{png}}", "idle": 5 } }
            """).RootElement;

        var dir = cache.Write(mira, package);
        cache.Write(old, package);
        // A package whose only strip is a number throws InvalidDataException. Mira's version-2
        // folder still holds the earlier files afterwards.
        Assert.Throws<InvalidDataException>(() => cache.Write(mira, JsonDocument.Parse("""{ "strips": { "walk": 1 } }""").RootElement));
        // The kept reference is written "F_MIRA", yet f_mira version 2 survives and version 1 is
        // removed. Matching ids here ignores case.
        cache.Prune([new FigureRef("F_MIRA", 2)]);

        Assert.Equal(dir, cache.Dir(mira));
        Assert.Equal(["sprite.json", "walk.png"], Directory.GetFiles(dir).Select(Path.GetFileName).Order());
        Assert.Equal("""{"species":"katze","frameWidth":32,"fps":{"walk":8}}""", File.ReadAllText(Path.Combine(dir, "sprite.json")));
        Assert.Null(cache.Dir(old));
        Assert.Equal([dir], Directory.GetDirectories(cache.Root));
    }

    [Fact]
    public async Task AcceptedForANewPetNamedLikeASampleIdTheNewPetMovesIn()
    {
        await using var server = await StandIn.Start();
        var settings = new AppSettings { FigureConsent = true };
        var account = await server.SignIn("du@example.com", "Laptop", settings);
        // A sample pet with the id "mara" exists before the wizard names a new pet "mara".
        await account.AddSamples(["mara"]);
        var service = new FigureService(account);
        var flow = FigureFlow.ForNew(service, settings);
        flow.ChooseNew("katze");
        flow.SetName("mara");
        await flow.ChoosePhotos();
        await Photos.ToAccepted(flow, Photos.Three);

        Assert.True(flow.MovedIn);
        // No figure hangs on the sample's id. The figure belongs to the new cat named "mara",
        // referenced as the job id at version 1.
        Assert.Null(account.FigureOf("mara"));
        var moved = Assert.Single(settings.Cats, c => c.Name == "mara");
        Assert.Equal(new FigureRef(flow.Job!.Id, 1), account.FigureOf(moved.Id));
    }
}
