using Clocky10.Core;

namespace Clocky10.Features.Panel;

/// <summary>UI intents the Panel bubbles up to the host (App). No logic lives here.</summary>
public sealed record PanelActions(
    Action Close,
    Action OpenReports,
    Action OpenSettings,
    Action<TaskRef> OpenTask,
    Action CompleteCurrent,
    Action DiscardCurrent);
