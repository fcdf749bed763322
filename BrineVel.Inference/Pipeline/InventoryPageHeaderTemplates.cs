/*
 * Turns stored header images into grayscale OpenCV matrices. Each template pairs a title and pixel
 * dimensions with base64 text that holds raw deflate data, and `Render` rebuilds a new
 * single-channel `Mat` from it on every call. The static array gathers two such templates so that
 * callers can walk them in order.
 */
namespace BrineVel.Inference.Pipeline;

using System.Runtime.InteropServices;
using OpenCvSharp;

/// <summary>
/// One header image: `Width` by `Height` pixels of one byte each, packed row by row and stored as
/// base64 of a raw deflate stream with no zlib or gzip wrapper.
/// </summary>
internal sealed record InventoryPageHeaderTemplate(
    string Title,
    int Width,
    int Height,
    string DeflateGray)
{
    /// <summary>
    /// Decodes base64, inflates, and copies the pixels into a newly allocated matrix that the
    /// caller owns and must dispose; bad base64 throws `FormatException`.
    /// </summary>
    internal Mat Render()
    {
        var compressed = Convert.FromBase64String(this.DeflateGray);
        using var input = new MemoryStream(compressed);
        using var deflate = new System.IO.Compression.DeflateStream(
            input,
            System.IO.Compression.CompressionMode.Decompress);
        // `checked` makes an oversized product throw `OverflowException` instead of wrapping; for
        // 127 by 29 the buffer is 3683 bytes.
        var pixels = new byte[checked(this.Width * this.Height)];
        // Throws `EndOfStreamException` if the stream inflates to fewer than `Width * Height`
        // bytes; any extra bytes are left unread.
        deflate.ReadExactly(pixels);
        // Rows come from `Height` and columns from `Width`, one unsigned byte per pixel.
        var mat = new Mat(this.Height, this.Width, MatType.CV_8UC1);
        // A freshly allocated `Mat` is continuous, so one flat copy fills every row in order.
        Marshal.Copy(pixels, 0, mat.Data, pixels.Length);
        return mat;
    }
}

internal static class InventoryPageHeaderTemplates
{
    internal static readonly InventoryPageHeaderTemplate[] All =
    [
        new("装备价值", 127, 29, "3VdtlSQxCIyEloAEJCABCUhAAhIiIRJawkg5CSfhCjqZr+2ZN7d7vy77Xs9OJ6GgKEhm2/5ytO0bo7V3e9vncO1b8Nu34T808RPmvg/fXlg6Jam9po6UczMr3WDapkLt0TSWcH6y0N1u4Zpl5TcweElMRMu7tQwvNwrJF4KPGzyHMdGjEXbNDw2+C9Ss3MyX7TU8m4dHCNOCb4dFIw4hZrZQYaYZp48eGO5hVye0p5/kw25Mw00RVY1ueCqfE6wxyp6ZHl4u4gXbQw1TfSSeVizk3UXSbmKtteEMpxVhyJUlCxbHiJ5Pl1MCYBujwwE343vVkDBYFzy9G6Ln3C4ewyWloMjBjJO0spNvLGRicDhlBhEF9jI9Su/4t/kY+75fLiDAE//eP1gdunJ/JEXCFR4oYc6veZbuYIaTAvalE829BJp6gPpSa3uSe9OKfVx+X5Ifs2vqWiMB70NhQAzRi6THqeLGmrlYiU/vBkQGzxIjhZIz4jtyI1hXMulyVoyxZ/R9/3WB/FzVbqsM5qRrCjMyNV6ZSctsmS6b6ofgOuABJLMIAlI/XiI8TeZZh7SvBc8Z/H6JUfAQn9q1SyDpkJSKaeZ/ZY9YEYtDD1BU1gOA3IZlVkoLWKvw1HoWBuCTN/B3Al/cIHjAX4ZOeFrCKJ0z8RLzUSWpUE3pkWjRQhtqCuqCJ7XQIDj4hDICP5sNVBRGnMN7QHYXH3u3w/BUc+bQEBb+UHWlCkNKxS0r1DQdhdEqVrSsEgKHTvjcXi+bxiS/n0ffE94QBVLtqeolZ+Q8xRgLHJ5QISW893qOWeSFtHFX0Gar8dEkP1sOesRJ7iETz+zroU90FnVZc9mJRVHkSAgyrtXO25b6JunZdyHMGzxiqa/+CP+afCSYMkSgIrQUuMnV98OsDWesYdI+RbFB4PAm2/6BBysHPKo/IRZ8m9GDfHB2Qn7qS+0gFmWFTMKNmMpv1XUCtQsn7qp8y2yE79X2x0P01vkr/JiZ28/IRxspIQFfUvcollV4XFqsboFD5lB/ToArFFL1fbvPfc6gZ7Z7+Gxrr+FLfJiTxC8vItZJTmBCQbKiioVRxTZ7aTnIRbv0e+lJ5edRepumUpL8EDq7v1AeiYsCRHbt+ak81FIWOicBvR9FgeMzNZ8155P8QpJsAU/wgkNjSm/PA+rkxDvwqzg89OlEgk2To47FqiWQFptRz1Umed768YV8lW4e9+oxycfn+YFPXLlH6LixPHmHXvbuDniNBlcV5mMmm3O9x3lNdY2ag19eFxGaz8vGu1t5e3VTR4Ned/Z2u763L8f7m+tqe3m3/fS+355g2qc/Ntr248v6D37ttO2fwf8X4w8="),
        new("本局收获", 126, 32, "5ZdRlewgDIatjAQkIAEJSKgEJCAhEpAQCUiIhDjgJgRaSrv33JfdfbiZPZ3tlOEjyZ/AOHfZ58ftV+GfX0T/R+ZciDH6X4myi6USUUVIwf04G4VMVQwL5Hd+5vQvcxHJxW9jkT/90/IGT6TG6rzyc3zDQ0v3CW92p0M7bnWDrFfP+KwgB8ZmxUvwxf03/EavrVxGRicYdFpWw7vRbVr1XD/kiS8FXoK/0/l5w2h0txCOLEasV2DSt+OWc7Ll9Wu13Bfw54DQ9sV78z1ls5QS3emwuzny3nB3yZfh+qSjhh7T6bzHblWf2r/O3H3mfdKpeyHjVWU+6hz6OC4+DYsGH3ShoLpeSty1vGWssnP7PjDoyXzkOr6IMjhY7ojcQ3IdXXR+qXpVEZzOz8GRUV7hi7wPG3Tqy3Sjvlxt3LIp58h8w3u0ajM6AVIFsVy2KIluWlqdry9CNjqIUASRZtU5Zhy6jZ+D13lDHfCLjkqHEjbBZ/3LCx0Xs8R3ukwVGFRp5mXqa6uzoxDlJe0iD9N8b7WAvd0IHdfER/m+VhxdsSe+h+by3Yd+OwJVGgVZCE1tkzaFiz5VV8joXfN3utdQKj3wGTgBRDKbPebU/Cc3OJpRvD61JNDWaIQuzo45tEpKb/Y13+gCP0a3yW3iWbXdR6u2B12+bwRtnW4pl9zzT7xVUih18PMFx5RLjVfYGUIIpdmVD5NSnbo66bmd+pMgzR3FU4MeBxHd7rzLKhqJes1YZSUSAULIueLMsDSuXJsY6wXltlpsH/TEIlWLgkiNTtFlr3Rtv2WRrXkGmmtA4ZZaD4mAwAGouLNejk+Uhir1LletGezRdELvcm11SszNPS5LkYnaep+Xt6jQqmslPu6dVupLdVawaMhBC64UpHRtkdsu40YRfAKYHafAja79Jcj4M/hFCh11kZrFG94doGQJtoAl/NBvCeNf9zhqy3MJWyuXxIBbj3riLtEoUZOKa7a+g0cDns5n8yAVEYBWukaBsjuPBm/0sk7BvPRP4jIPNq5qjiQ/FM1z03C9y37gO33Aa3ic533yX57MVh09gtZPqvF1cN/hDS9g0DMACjy622+Z7z1UDu/V1HMcJyv3tO/g+wR9XwWoWvn++TvuW/kuJI14P9FfR0r3U/iP8/pbJga/TO9+Dv9ifwA=")
    ];
}
