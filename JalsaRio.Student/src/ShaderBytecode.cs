/*
 * The two shaders of D3D11VideoRenderer, compiled with the D3D compiler at first use: the vertex
 * shader passes POSITION and TEXCOORD through, and the pixel shader samples the NV12 planes (Y in
 * t0, interleaved UV in t1) and converts BT.601 limited range to RGB.
 */
using Vortice.D3DCompiler;

namespace JalsaRio.Student;

internal static class ShaderBytecode
{
    private const string Source = """
        Texture2D<float> planeY : register(t0);
        Texture2D<float2> planeUV : register(t1);
        SamplerState linearSampler : register(s0);
        struct VsIn { float2 pos : POSITION; float2 uv : TEXCOORD0; };
        struct PsIn { float4 pos : SV_POSITION; float2 uv : TEXCOORD0; };
        PsIn VS(VsIn input) { PsIn output; output.pos = float4(input.pos, 0, 1); output.uv = input.uv; return output; }
        float4 PS(PsIn input) : SV_TARGET
        {
            float y = (planeY.Sample(linearSampler, input.uv) - 16.0 / 255.0) * 1.164;
            float2 c = planeUV.Sample(linearSampler, input.uv) - 128.0 / 255.0;
            return float4(saturate(float3(y + 1.596 * c.y, y - 0.392 * c.x - 0.813 * c.y, y + 2.017 * c.x)), 1);
        }
        """;

    private static readonly Lazy<byte[]> Vertex = new(() => Compiler.Compile(Source, "VS", "video.hlsl", "vs_4_0").ToArray());
    private static readonly Lazy<byte[]> Pixel = new(() => Compiler.Compile(Source, "PS", "video.hlsl", "ps_4_0").ToArray());

    public static byte[] VertexShader => Vertex.Value;
    public static byte[] PixelShader => Pixel.Value;
}
