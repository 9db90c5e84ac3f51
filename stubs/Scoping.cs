// Stand-in for the service's module scoping: a module is built within a scope; the startup path
// flags module lives in the top-level one. No members are called.
namespace Google.Hpe.Scoping;

public abstract class Module<TScope>
{
}

public sealed class TopLevelScope
{
}
