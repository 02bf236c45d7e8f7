/*
 * A profile: a ProfileId with its name, compared by value as a record.
 */
namespace MocraEngine.Domain.Profiles;

public sealed record Profile(ProfileId Id, string Name);
