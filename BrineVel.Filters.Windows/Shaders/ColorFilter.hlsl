// Colour filter for the captured game picture: the six FilterParameters values applied to one
// full-screen triangle. The constant buffer follows ShaderSettings in GpuFilterRenderer.cs.
Texture2D Source : register(t0);
SamplerState Bilinear : register(s0);

cbuffer Settings : register(b0)
{
    float Brightness;  // -0.5..0.5, added
    float Contrast;    // 0.5..1.5, around mid grey
    float Saturation;  // 0..2, 1 keeps the colour
    float Temperature; // -1..1, positive is warmer
    float Shadows;     // 0..1, lifts dark tones
    float Sharpness;   // 0..1, unsharp mask strength
    float TexelX;      // 1 / input width
    float TexelY;      // 1 / input height
};

struct VertexOutput
{
    float4 Position : SV_Position;
    float2 Uv : TEXCOORD0;
};

// Vertices 0, 1, 2 give uv (0,0), (2,0), (0,2): one triangle that covers the whole viewport.
VertexOutput VSMain(uint id : SV_VertexID)
{
    VertexOutput output;
    output.Uv = float2((id << 1) & 2, id & 2);
    output.Position = float4(output.Uv * float2(2, -2) + float2(-1, 1), 0, 1);
    return output;
}

float4 PSMain(VertexOutput input) : SV_Target
{
    float3 color = Source.Sample(Bilinear, input.Uv).rgb;
    float3 around = (Source.Sample(Bilinear, input.Uv + float2(TexelX, 0)).rgb +
                     Source.Sample(Bilinear, input.Uv - float2(TexelX, 0)).rgb +
                     Source.Sample(Bilinear, input.Uv + float2(0, TexelY)).rgb +
                     Source.Sample(Bilinear, input.Uv - float2(0, TexelY)).rgb) * 0.25;
    color = saturate(color + (color - around) * Sharpness * 1.5);
    const float3 weights = float3(0.299, 0.587, 0.114);
    // The lift fades out towards bright pixels, so highlights keep their level.
    color = lerp(color, pow(color, 1.0 / (1.0 + Shadows)), 1.0 - dot(color, weights));
    color = (color + Brightness - 0.5) * Contrast + 0.5;
    color = lerp(dot(color, weights).xxx, color, Saturation);
    color += float3(Temperature, Temperature * 0.2, -Temperature) * 0.1;
    return float4(saturate(color), 1);
}
