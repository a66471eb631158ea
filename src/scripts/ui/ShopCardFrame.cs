using Godot;

namespace BeldeVex.UI;

/// <summary>
/// 상점 카드의 2톤 보더 프레임. 채움 없이 위/왼쪽 변은 밝은 색, 오른쪽/아래 변은 어두운 색으로 그린다.
/// 크기가 1px 미만이면 아무것도 그리지 않는다.
/// </summary>
internal sealed partial class ShopCardFrame : Control
{
    public override void _Draw()
    {
        float w = Size.X - 1f;
        float h = Size.Y - 1f;
        if (w < 1f || h < 1f)
        {
            return;
        }
        DrawLine(new Vector2(0f, h), new Vector2(0f, 0f), ShopLayout.FrameLight);
        DrawLine(new Vector2(0f, 0f), new Vector2(w, 0f), ShopLayout.FrameLight);
        DrawLine(new Vector2(w, 0f), new Vector2(w, h), ShopLayout.FrameDark);
        DrawLine(new Vector2(w, h), new Vector2(0f, h), ShopLayout.FrameDark);
    }
}
