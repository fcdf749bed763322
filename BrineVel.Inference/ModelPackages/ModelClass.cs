namespace BrineVel.Inference.ModelPackages;

using System.Text.Json.Serialization;

/// <summary>
/// 表示模型包签发的单个分类标签。
/// </summary>
/// <param name="Index">类别在模型输出中的索引。</param>
/// <param name="Name">类别名称。</param>
public sealed record ModelClass(
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("name")] string Name);
