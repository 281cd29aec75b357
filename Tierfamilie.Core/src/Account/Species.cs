namespace Tierfamilie.Core.Account;

/// <summary>What kind of pet this is, as the strings the server sends.</summary>
public static class Species
{
    public const string Cat = "katze";
    /// <summary>
    /// PlacesService.DogSpecies holds the same value; keep both in step.
    /// </summary>
    public const string Dog = "hund";
}
