/*
 * Checks that ErrorLog's first write works before the data folder exists. Once the log holds more
 * than MaxBytes, the next write moves it to the old file name and starts a new log with only the
 * new error.
 */
using Tierfamilie.Core.Model;
using Xunit;

namespace Tierfamilie.Tests;

public class ErrorLogTests
{
    [Fact]
    public void ErrorsGoToTheLogAndAFullLogMovesAside()
    {
        using var data = new TempData();
        // A first start: the data folder is not there yet.
        AppPaths.DataDir = Path.Combine(data.Dir, "neu");
        ErrorLog.Write(new InvalidOperationException("erster Fehler"));
        Assert.Contains("erster Fehler", File.ReadAllText(ErrorLog.Path));

        // Pads the log beyond MaxBytes, so the next write has to move it aside.
        File.AppendAllText(ErrorLog.Path, new string('x', (int)ErrorLog.MaxBytes));
        ErrorLog.Write(new InvalidOperationException("zweiter Fehler"));

        Assert.Contains("erster Fehler", File.ReadAllText(AppPaths.File(ErrorLog.OldFileName)));
        Assert.DoesNotContain("erster Fehler", File.ReadAllText(ErrorLog.Path));
        Assert.Contains("zweiter Fehler", File.ReadAllText(ErrorLog.Path));
    }
}
