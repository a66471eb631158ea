using Godot;

namespace BeldeVex.UI;

/// Puts a transient overlay in a canvas layer of the source's native (non-embedded) window.
public static class ViewportOverlayHost
{
	private const string LayerName = "ContextMenuLayer";
	private const int MenuCanvasLayer = 400;

	/// True when the overlay was attached to the source's native subwindow.
	public static bool TryAttach(Control source, Control overlay)
	{
		if (!GodotObject.IsInstanceValid(source))
			return false;

		SceneTree? tree = source.GetTree();
		Window? window = source.GetWindow();
		if (tree is null || window is null || window == tree.Root
			|| ((Viewport)tree.Root).GuiEmbedSubwindows)
		{
			return false;
		}

		CanvasLayer? layer = window.GetNodeOrNull<CanvasLayer>(LayerName);
		if (layer is null)
		{
			layer = new CanvasLayer { Name = LayerName, Layer = MenuCanvasLayer };
			window.AddChild(layer);
		}
		overlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		overlay.MouseFilter = Control.MouseFilterEnum.Stop;
		layer.AddChild(overlay);
		overlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		return true;
	}

	public static bool IsAttachedToNativeWindow(Control overlay)
	{
		SceneTree? tree = overlay.GetTree();
		Window? window = overlay.GetWindow();
		return tree is not null
			&& window is not null
			&& window != tree.Root
			&& !((Viewport)tree.Root).GuiEmbedSubwindows;
	}
}
