using BeldeVex.Assets;
using BeldeVex.Audio;
using BeldeVex.Autoload;
using BeldeVex.Character;
using BeldeVex.Domain;
using BeldeVex.Economy;
using BeldeVex.Items;
using Godot;

namespace BeldeVex.UI;

public partial class ShopPanel : Godot.Control, IUiResizeAware, ITradeSlotHost, IItemSlotGestureActions
{
}
