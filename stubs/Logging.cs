// Stand-in for the service's logging: one line a call, with the level and the enclosing type's
// name, to standard error.
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Google.Play.Games.Logging;

public sealed class Logger
{
    private readonly string _typeName;

    private Logger(string typeName) => _typeName = typeName;

    /// <summary>
    /// Names the logger after the type whose static initializer or method calls this.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Logger ForEnclosingType() =>
        new(new StackFrame(1).GetMethod()?.DeclaringType?.Name ?? "?");

    public void Info(params string[] parts) => Write("INFO", string.Join(" ", parts));

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message) => Write("ERROR", message);

    private void Write(string level, string message) => Console.Error.WriteLine($"{level} {_typeName}: {message}");
}
