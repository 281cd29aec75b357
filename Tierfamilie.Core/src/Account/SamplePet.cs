using Tierfamilie.Core.Model;

namespace Tierfamilie.Core.Account;

/// <summary>
/// A named starter profile from the server's catalog. The optional About is a short descriptor
/// for list/menu label disambiguation.
/// </summary>
public sealed record SamplePet(string Key, string Species, string Name, CatProfile Profile, string? About = null)
{
    /// <summary>Menu/list label: "Name – About" when About is set, bare Name otherwise.</summary>
    public string Label => string.IsNullOrWhiteSpace(About) ? Name : $"{Name} – {About}";
}
