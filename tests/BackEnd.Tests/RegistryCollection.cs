using Xunit;

namespace BackEnd.Tests
{
    /// <summary>Tests that touch the registry or process-wide static caches run one at a time.</summary>
    [CollectionDefinition("Registry", DisableParallelization = true)]
    public class RegistryCollection
    {
    }
}
