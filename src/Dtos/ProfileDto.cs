/*
 * Holds one profile as stored on disk; its Guid is checked only when mapped.
 */
namespace MocraEngine.Infrastructure.Persistence.Dtos;

public sealed class ProfileDto
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;
}
