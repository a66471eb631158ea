/*
 * Lazily builds a single shared ShaderMaterial that turns a canvas item's texture to grayscale
 * with weighted luma while keeping alpha. It rebuilds the material whenever the cached one is null
 * or no longer a valid instance.
 */
using Godot;

namespace BeldeVex.UI;

public static class AffectGrayscaleMaterial
{
    static ShaderMaterial? _material;

    public static ShaderMaterial Instance
    {
        get
        {
            if (_material is not null && GodotObject.IsInstanceValid(_material))
                return _material;

            var shader = new Shader
            {
                Code = """
                shader_type canvas_item;
                void fragment() {
                	vec4 col = texture(TEXTURE, UV);
                	float gray = dot(col.rgb, vec3(0.299, 0.587, 0.114));
                	COLOR = vec4(vec3(gray), col.a);
                }
                """,
            };

            _material = new ShaderMaterial { Shader = shader };
            return _material;
        }
    }
}
