// Runs each job through the example host: BastionPlugin loaded as the loader loads it, the survivor spawned as the game
// spawns it. The mod and the stand-ins keep static state, so tests run one at a time.
using System;
using System.IO;
using IvoryBastion.Example;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace IvoryBastion.Tests {
public static class Harness {
    public static Session Start(StringWriter output = null) {
        var folder = Path.Combine(Path.GetTempPath(), "bastion-tests", Guid.NewGuid().ToString("N"));
        return new Session(folder, output);
    }
}
}
