namespace Tierfamilie.Core.Account;

/// <summary>A co-owned pet as the account listing returns it: id, name and species only.</summary>
public sealed record OtherPet(string Id, string Name, string Species);
