using StbImageWriteSharp;
using Tierfamilie.Core.Account;
using Xunit;

namespace Tierfamilie.Tests.Figures;

/// <summary>Small JPEG photos made in the test, and the steps the wizard takes with them.</summary>
static class Photos
{
    /// <summary>A square photo of one colour.</summary>
    public static byte[] Jpeg(byte r, byte g, byte b, int side = 256)
    {
        var rgb = new byte[side * side * 3];
        for (int i = 0; i < rgb.Length; i += 3) (rgb[i], rgb[i + 1], rgb[i + 2]) = (r, g, b);
        using var jpeg = new MemoryStream();
        new ImageWriter().WriteJpg(rgb, side, side, ColorComponents.RedGreenBlue, jpeg, 90);
        return jpeg.ToArray();
    }

    /// <summary>Three photos of one brown animal, each a shade apart.</summary>
    public static byte[][] Three => [Jpeg(200, 120, 40), Jpeg(204, 118, 42), Jpeg(198, 122, 38)];

    /// <summary>Adds and uploads the photos, checks them and draws the preview, as the wizard's
    /// buttons and its poll timer do.</summary>
    public static async Task ToPreview(FigureFlow flow, params byte[][] photos)
    {
        for (int i = 0; i < photos.Length; i++) Assert.Null(flow.Add($"foto{i}.jpg", photos[i]));
        await flow.UploadPending();
        await flow.CheckPhotos();
        await flow.Poll();
        await flow.DrawPreview();
        await flow.Poll();
    }

    /// <summary>From the photos to the figure taken, as the wizard's buttons do.</summary>
    public static async Task ToAccepted(FigureFlow flow, params byte[][] photos)
    {
        await ToPreview(flow, photos);
        await flow.DrawMoves();
        await flow.Poll();
        await flow.Accept();
    }
}
