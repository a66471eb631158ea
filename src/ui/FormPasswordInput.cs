/*
 * Marks the text input as secret before running the base _Ready setup.
 */
using Godot;

namespace BeldeVex.UI;

public partial class FormPasswordInput : FormTextInput
{
	public override void _Ready()
	{
		Secret = true;
		base._Ready();
	}
}
