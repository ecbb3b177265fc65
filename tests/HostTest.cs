using System.Linq;
using Example;
using Xunit;

// The patches and the engine's statics are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Each test gets a new scene from the host example, and drives it by the example's commands.</summary>
public abstract class HostTest
{
    protected readonly GameHost Host = new GameHost();

    /// <summary>Runs the commands and returns what the last one printed.</summary>
    protected string Run(params string[] commands)
    {
        string last = null;
        foreach (var command in commands) last = Host.Run(command);
        return last;
    }

    /// <summary>Runs the commands and returns all they printed.</summary>
    protected string RunAll(params string[] commands) => string.Concat(commands.Select(Host.Run).ToList());
}
