namespace Clocky10.Features.Panel;

/// <summary>
/// Una lista elegible en el desplegable de <see cref="NewTaskView" />.
/// </summary>
public sealed record ProjectChoice(string Id, string Name);
