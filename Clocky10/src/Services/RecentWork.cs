using Clocky10.Core;

namespace Clocky10.Services;

/// <summary>
/// A task the user has worked on before, with the point they last worked on it.
/// </summary>
public sealed record RecentWork(TaskRef Task, DateTimeOffset LastWorked);
