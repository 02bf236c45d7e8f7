using System.Reflection;
using MocraEngine.Application.Update;

namespace MocraEngine.Infrastructure.Persistence.Update;

/// <summary>
/// Reports the version of the running program's entry assembly, or of this library when there is
/// no entry assembly.
/// </summary>
public sealed class AssemblyApplicationVersionProvider : IApplicationVersionProvider
{
    public Version CurrentVersion { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(AssemblyApplicationVersionProvider).Assembly).GetName().Version
        ?? new Version(0, 0, 0);
}
