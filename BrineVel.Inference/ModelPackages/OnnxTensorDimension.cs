namespace BrineVel.Inference.ModelPackages;

/// <summary>
/// 表示一个张量维度的固定值或命名动态维度。
/// </summary>
/// <param name="FixedValue">固定维度大小；动态维度为 <c>null</c>。</param>
/// <param name="Symbol">动态维度符号；固定维度为 <c>null</c>。</param>
public sealed record OnnxTensorDimension(int? FixedValue, string? Symbol)
{
    /// <summary>创建固定维度。</summary>
    /// <param name="value">固定值。</param>
    /// <returns>固定维度。</returns>
    public static OnnxTensorDimension Fixed(int value)
    {
        return new OnnxTensorDimension(value, null);
    }

    /// <summary>创建命名动态维度。</summary>
    /// <param name="symbol">动态维度符号。</param>
    /// <returns>动态维度。</returns>
    public static OnnxTensorDimension Dynamic(string symbol)
    {
        return new OnnxTensorDimension(null, symbol);
    }
}
