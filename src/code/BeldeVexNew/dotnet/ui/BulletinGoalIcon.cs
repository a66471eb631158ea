using Godot;

namespace BeldeVex.UI;

// Icono del modal de tablon: cada objetivo tiene su icono de UI propio. Este
// control solo lo muestra (no captura input).
public partial class BulletinGoalIcon : TextureRect
{
    public const float Side = 48f;

    private const string DeliveryPath = "res://assets/ui/bulletin/goal_delivery.png";
    private const string BountyPath = "res://assets/ui/bulletin/goal_bounty.png";
    private const string CollectPath = "res://assets/ui/bulletin/goal_collect.png";
    private const string HuntPath = "res://assets/ui/bulletin/goal_hunt.png";

    // Se cargan una vez y se comparten.
    static Godot.Texture2D _delivery, _bounty, _collect, _hunt;

    int _goal;

    public int Goal
    {
        get => _goal;
        set
        {
            if (_goal == value && Texture != null)
            {
                return;
            }

            _goal = value;
            Texture = TextureFor(value);
        }
    }

    public BulletinGoalIcon()
    {
        CustomMinimumSize = new Vector2(Side, Side);
        ExpandMode = ExpandModeEnum.IgnoreSize;
        StretchMode = StretchModeEnum.KeepAspectCentered;
        MouseFilter = MouseFilterEnum.Ignore;
        Texture = TextureFor(_goal);
    }

    // 0 = entrega, 1 = recompensa, 2 = recoleccion, 3 = caza.
    static Godot.Texture2D TextureFor(int goal)
    {
        EnsureLoaded();
        return goal switch
        {
            0 => _delivery,
            1 => _bounty,
            2 => _collect,
            3 => _hunt,
            _ => null,
        };
    }

    // Las texturas se piden al primer uso.
    static void EnsureLoaded()
    {
        if (_delivery is null)
        {
            _delivery = GD.Load<Godot.Texture2D>(DeliveryPath);
        }

        if (_bounty is null)
        {
            _bounty = GD.Load<Godot.Texture2D>(BountyPath);
        }

        if (_collect is null)
        {
            _collect = GD.Load<Godot.Texture2D>(CollectPath);
        }

        if (_hunt is null)
        {
            _hunt = GD.Load<Godot.Texture2D>(HuntPath);
        }
    }
}
