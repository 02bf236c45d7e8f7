namespace MocraEngine.Domain.Profiles;

/// <summary>
/// Identifies a profile. An empty Guid is refused, so a stored file without a usable id fails to
/// map.
/// </summary>
public readonly record struct ProfileId
{
    public ProfileId(Guid value)
    {
        if (value == Guid.Empty)
        {
            throw new ArgumentException("A profile id cannot be an empty Guid.", nameof(value));
        }

        Value = value;
    }

    public Guid Value { get; }

    public static ProfileId New() => new(Guid.NewGuid());
}
