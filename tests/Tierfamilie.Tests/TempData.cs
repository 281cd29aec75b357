using Tierfamilie.Core.Model;

// AppPaths.DataDir is one folder for the whole process, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tierfamilie.Tests;

/// <summary>A fresh data folder for one test, deleted afterwards.</summary>
public sealed class TempData : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "tierfamilie-test-" + Guid.NewGuid().ToString("N"));

    public TempData()
    {
        Directory.CreateDirectory(Dir);
        AppPaths.DataDir = Dir;
    }

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
