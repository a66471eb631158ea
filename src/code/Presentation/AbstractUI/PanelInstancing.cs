/*
 * One interface reacts to UI resizes; the other may take over a panel close request.
 */
using Godot;

namespace BeldeVex.UI;

public interface IUiResizeAware
{
	void OnUiResize();
}

public interface IConsumesPanelClose
{
	bool TryConsumeClose();
}
