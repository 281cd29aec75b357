/*
 * Each test starts its own StandIn server and its own AppSettings, signs in, and opens a
 * FigureFlow for a new pet or for one already on the account. The flow goes from photos to a
 * preview, then to drawn moves and polling. It ends by accepting, by a report and a discard, or by
 * removing the worn figure. FigureService wraps the signed-in account and raises Finished for a
 * job that completes while it refreshes.
 */
using StbImageSharp;
using Tierfamilie.Core.Account;
using Tierfamilie.Core.Model;
using Tierfamilie.Tests.Server;
using Xunit;

namespace Tierfamilie.Tests.Figures;

/// <summary>A pixel figure from photos, driven as FigureWizard and TrayApp drive FigureFlow and
/// FigureService, against the stand-in.</summary>
public class FigureJobTests
{
    [Fact]
    public async Task FigureForANewPetFromStartToAccepted()
    {
        // await using shuts the server down when the test ends.
        await using var server = await StandIn.Start();
        var settings = new AppSettings();
        var account = await server.SignIn("du@example.com", "Laptop", settings);
        var service = new FigureService(account);
        // These settings have no figure consent, so ChoosePhotos must stop at the Consent step
        // until Agree.
        var flow = FigureFlow.ForNew(service, settings);

        await flow.Open();
        flow.Next();
        flow.ChooseNew("katze");
        flow.SetName("Mira");
        flow.Next();
        await flow.ChoosePhotos();
        Assert.Equal(FigureStep.Consent, flow.Step);
        await flow.Agree();
        await Photos.ToPreview(flow, Photos.Three);
        Assert.Equal(FigureText.AllGood("Mira"), flow.CheckSummary);
        // The preview fetched for the job's current version must decode as an RGBA image.
        Assert.NotNull(ImageResult.FromMemory(await service.Api.Picture(flow.Job!.Id, "vorschau", flow.Job.Version), ColorComponents.RedGreenBlueAlpha));
        await flow.DrawMoves();
        await flow.Poll();
        Assert.Equal(FigureStep.Done, flow.Step);
        await flow.Accept();

        Assert.True(flow.Accepted && flow.MovedIn);
        var mira = Assert.Single(settings.Cats, c => c.Name == "Mira");
        // The accepted figure is version 1 of the job, stored under the figures root in a folder
        // named after the job id plus -v1, with walk.png in it.
        Assert.Equal(new FigureRef(flow.Job.Id, 1), account.FigureOf(mira.Id));
        Assert.Equal(Path.Combine(account.Figures.Root, $"{flow.Job.Id}-v1"), account.FigureDir(mira.Id));
        Assert.True(File.Exists(Path.Combine(account.FigureDir(mira.Id)!, "walk.png")));
    }

    [Fact]
    public async Task FigureForAnExistingPetNamesTheBrokenPhotoIsReportedAndDiscarded()
    {
        await using var server = await StandIn.Start();
        var settings = new AppSettings { FigureConsent = true };
        var account = await server.SignIn("du@example.com", "Laptop", settings);
        await account.AddCat("Minka");
        var minka = Assert.Single(settings.Cats);
        var service = new FigureService(account);
        var flow = FigureFlow.ForPet(service, settings, minka.Id);
        // Bytes that are no photo: of the four uploads, only this one is expected to come back
        // with Ok false.
        byte[] broken = "kein Foto"u8.ToArray();

        await flow.Open();
        flow.Next();
        await flow.ChoosePhotos();
        Assert.Equal(minka.Id, flow.Job!.Pet);
        await Photos.ToPreview(flow, [.. Photos.Three, broken]);
        var bad = Assert.Single(flow.Uploaded, p => p.Ok == false);
        // LocalBytes returns the bytes kept locally for an uploaded photo's id.
        Assert.Equal(broken, flow.LocalBytes(bad.Id));
        Assert.Equal(FigureText.SomeBad(1), flow.CheckSummary);
        Assert.Equal(FigureStatus.PreviewReady, flow.Job!.Status);
        // The report must be taken, and the discard must close the flow and leave no figure on the
        // server.
        Assert.True(await flow.Report("aehnlich", "Die Ohren sind anders."));
        await flow.Discard();

        Assert.True(flow.Closed);
        Assert.Empty((await service.Api.List())!.Value.Figures);
    }

    [Fact]
    public async Task RefreshAnnouncesAFigureFinishedWhileItWatchedOnce()
    {
        await using var server = await StandIn.Start();
        var settings = new AppSettings { FigureConsent = true };
        var account = await server.SignIn("du@example.com", "Laptop", settings);
        var service = new FigureService(account);
        var finished = new List<FigureJob>();
        service.Finished += finished.Add;
        // A first Refresh before any job exists, so the one finish later is not taken for one
        // already known.
        await service.Refresh();
        var flow = FigureFlow.ForNew(service, settings);
        flow.Next();
        flow.ChooseNew("hund");
        flow.SetName("Bello");
        flow.Next();
        await flow.ChoosePhotos();
        await Photos.ToPreview(flow, Photos.Three);
        await flow.DrawMoves();

        // After the moves are drawn, the service counts the job as running.
        Assert.True(service.Running);
        await service.Refresh();
        await service.Refresh();
        // Two refreshes after the finish must raise Finished just once.
        Assert.Equal("Bello", Assert.Single(finished).Name);
    }

    [Fact]
    public async Task AWornFigureIsRemovedAndThePetIsDrawnFromItsLooksAgain()
    {
        await using var server = await StandIn.Start();
        var settings = new AppSettings { FigureConsent = true };
        var account = await server.SignIn("du@example.com", "Laptop", settings);
        await account.AddCat("Minka");
        var minka = Assert.Single(settings.Cats);
        var service = new FigureService(account);
        var flow = FigureFlow.ForPet(service, settings, minka.Id);
        await flow.ChoosePhotos();
        await Photos.ToAccepted(flow, Photos.Three);
        int changed = 0;
        account.FiguresChanged += () => changed++;

        // As the pets tab's button does: deleted on the server, then a sync.
        await service.Api.Delete(account.FigureOf(minka.Id)!.Id);
        await account.Sync();

        Assert.Null(account.FigureOf(minka.Id));
        // The sync that drops the deleted figure raises FiguresChanged exactly once.
        Assert.Equal(1, changed);
    }
}
