/*
 * Loads the form control images from one resource folder the first time each is requested, then
 * caches them in private static fields. Each property uses ??= around GD.Load, so the load runs
 * only while its field is still null. A load that returns null leaves the field empty, and the
 * next access tries again. FormPopupTheme uses DropdownContainer for its shared list panel.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>Cached textures for the replaced Guided-Creation form controls (Figma parity).</summary>
public static class FormTextures
{
    /// <summary>
    /// Every texture path below is this prefix plus a file name, so the trailing slash is needed.
    /// </summary>
    private const string BasePath = "res://assets/ui/form/";

    private static Texture2D? _textInput;
    private static Texture2D? _dropdownButton;
    private static Texture2D? _dropdownButtonHover;
    private static Texture2D? _dropdownContainer;
    private static Texture2D? _radioEmpty;
    private static Texture2D? _radioSelected;
    private static Texture2D? _checkboxEmpty;
    private static Texture2D? _checkboxSelected;

    public static Texture2D TextInput => _textInput ??= GD.Load<Texture2D>(BasePath + "text_input.png");
    public static Texture2D DropdownButton => _dropdownButton ??= GD.Load<Texture2D>(BasePath + "select_dropdown_button.png");
    public static Texture2D DropdownButtonHover => _dropdownButtonHover ??= GD.Load<Texture2D>(BasePath + "select_dropdown_button-HOVER.png");
    public static Texture2D DropdownContainer => _dropdownContainer ??= GD.Load<Texture2D>(BasePath + "select_dropdown_container.png");
    public static Texture2D RadioEmpty => _radioEmpty ??= GD.Load<Texture2D>(BasePath + "radio_empty.png");
    public static Texture2D RadioSelected => _radioSelected ??= GD.Load<Texture2D>(BasePath + "radio_selected.png");
    public static Texture2D CheckboxEmpty => _checkboxEmpty ??= GD.Load<Texture2D>(BasePath + "checkbox_empty.png");
    public static Texture2D CheckboxSelected => _checkboxSelected ??= GD.Load<Texture2D>(BasePath + "checkbox_selected.png");
}
