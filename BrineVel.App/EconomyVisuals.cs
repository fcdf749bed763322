/*
 * Supplies the frozen brushes, wrapped labels, titled cards, recommendation buttons, number
 * formats and category icons that the economy pane is built from. An icon combines two lookups.
 * Its shape comes from the item's icon kind and its colours from the item's group, and
 * EconomyItemPresentation decides both. The shape and colour tables are static, so they are built
 * once for the whole app.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrineVel.Economy;

namespace BrineVel.App;

/// <summary>
/// The economy pane's shared colours and the small pieces its cards and detail windows are built
/// from. The button, chip, check and tier styles are in EconomyVisuals.xaml.
/// </summary>
internal static class EconomyVisuals
{
    /// <summary>
    /// Each shared brush is made once through Brush and frozen, so one instance serves every card.
    /// </summary>
    internal static readonly Brush Border = Brush("#D3DDD6"), Green = Brush("#247653"), Muted = Brush("#66756C"),
        Panel = Brush("#F7FAF8"), Text = Brush("#1E2A23"), Warning = Brush("#B26B12");

    internal static Brush Brush(string hex)
    {
        // ConvertFromString parses the text and throws on a value it cannot read.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush read-only, which lets it be shared between elements and used
        // from any thread.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Muted labels use Muted instead of Text; the default size is 13, and text always wraps.
    /// </summary>
    internal static TextBlock Label(string text, bool muted = false, double size = 13) =>
        new() { Text = text, FontSize = size, Foreground = muted ? Muted : Text, TextWrapping = TextWrapping.Wrap };

    /// <summary>A titled card; callers add their rows to the returned stack.</summary>
    internal static (Border Card, StackPanel Stack) Card(string title, string subtitle)
    {
        // The returned stack already holds the header, so the caller's rows appear below the title
        // and subtitle.
        var stack = new StackPanel();
        var header = new StackPanel { Margin = new Thickness(14, 12, 14, 2) };
        var heading = Label(title, false, 15);
        heading.FontWeight = FontWeights.SemiBold;
        header.Children.Add(heading);
        header.Children.Add(Label(subtitle, true, 12));
        stack.Children.Add(header);
        // The caller places the Border and fills the stack inside it; both use the shared brushes.
        return (new Border { Child = stack, Background = Panel, BorderBrush = Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10) }, stack);
    }

    /// <summary>One recommended item as a button: icon, name and detail on the left, the figure on the right.</summary>
    internal static Button Recommendation(FrameworkElement owner, EconomyItem item, string detail, string caption, string value, Action open, Brush? valueBrush = null)
    {
        // There are three columns: an auto-width icon, a star column that takes the leftover width
        // for the text, and an auto-width figure.
        var content = new Grid();
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new());
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        content.Children.Add(Icon(item, 34));
        var text = new StackPanel { Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        var name = Label(item.Name, false, 14);
        name.FontWeight = FontWeights.SemiBold;
        text.Children.Add(name);
        text.Children.Add(Label(detail, true, 12));
        Grid.SetColumn(text, 1);
        content.Children.Add(text);
        var figure = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var label = Label(caption, true, 12);
        label.HorizontalAlignment = HorizontalAlignment.Right;
        figure.Children.Add(label);
        var amount = Label(value, false, 18);
        amount.FontWeight = FontWeights.SemiBold;
        amount.Foreground = valueBrush ?? Green;
        amount.HorizontalAlignment = HorizontalAlignment.Right;
        figure.Children.Add(amount);
        Grid.SetColumn(figure, 2);
        content.Children.Add(figure);
        // FindResource searches from owner upward and throws if the EconomyButton style cannot be
        // reached, so owner must sit where EconomyVisuals.xaml is merged.
        var button = new Button { Content = content, Style = (Style)owner.FindResource("EconomyButton"), HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(14, 8, 14, 8), Padding = new Thickness(10), ToolTip = "查看明细" };
        // Every click calls open; repeated clicks are not filtered.
        button.Click += (_, _) => open();
        return button;
    }

    /// <summary>Whole amounts with an explicit sign, e.g. 1234.6 gives "+1,235".</summary>
    internal static string Signed(decimal value) => (value > 0 ? "+" : "") + EconomyShell.Money(value);

    /// <summary>
    /// The format has positive, negative and zero sections, so 3.456 gives "+3.46%", −2 gives
    /// "-2.00%" and 0 gives "0.00%"; null shows a dash.
    /// </summary>
    internal static string Percent(decimal? value) => value is { } change ? change.ToString("+0.00;-0.00;0.00") + "%" : "—";

    /// <summary>Change from the first to the last quote in percent; null with fewer than two quotes.</summary>
    internal static decimal? Change(HistoricalQuote[] quotes) =>
        quotes.Length < 2 || quotes[0].SalePrice == 0 ? null : (quotes[^1].SalePrice - quotes[0].SalePrice) / quotes[0].SalePrice * 100m;

    /// <summary>The public catalogs' English category codes in Chinese; other categories as they are.</summary>
    internal static string CategoryName(string category) => category switch
    {
        "acc" => "配件",
        "protect" => "防具",
        "gun" => "枪械",
        "ammo" => "子弹",
        "material" => "材料",
        "medical" => "医疗",
        "key" => "钥匙",
        "equipment" => "装备",
        _ => category
    };

    /// <summary>
    /// Builds an item from the category alone, so category headings get their icon through the same
    /// per-item shape and colour rules.
    /// </summary>
    internal static FrameworkElement Icon(string category, double size) => Icon(new EconomyItem("", null, category, category, 0, "件"), size);

    /// <summary>
    /// Corner radius and inner margin are a fifth of the size. A 34 px icon therefore leaves 34 − 2
    /// (border) − 2 × 6.8 = 18.4 px, and the shape is scaled uniformly to fit.
    /// </summary>
    internal static FrameworkElement Icon(EconomyItem item, double size) => new Border
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(size / 5), BorderThickness = new Thickness(1),
        Background = IconBackground(item), BorderBrush = IconBorder(item), VerticalAlignment = VerticalAlignment.Top,
        Child = new System.Windows.Shapes.Path { Data = IconGeometry(item), Fill = IconForeground(item), Stretch = Stretch.Uniform, Margin = new Thickness(size / 5) }
    };

    /// <summary>
    /// Every path is parsed with Geometry.Parse and frozen when the table is built, keyed by icon
    /// kind.
    /// </summary>
    private static readonly Dictionary<string, Geometry> Geometries = new Dictionary<string, string>
    {
        ["crosshair"] = "M12,2A10,10 0 1 1 11.99,2ZM12,5A7,7 0 1 0 12.01,5ZM11,0H13V9H11ZM11,15H13V24H11ZM0,11H9V13H0ZM15,11H24V13H15Z",
        ["key"] = "M7,6A6,6 0 1 1 6.99,6ZM7,9A3,3 0 1 0 7.01,9ZM12,11H24V14H21V18H18V14H12Z",
        ["syringe"] = "M17,1L23,7L21,9L19,7L10,16L8,14L17,5L15,3ZM8,14L10,16L3,23L1,21Z",
        ["pill"] = "M8,2L22,16A4,4 0 0 1 16,22L2,8A4,4 0 0 1 8,2Z",
        ["medical"] = "M9,2H15V9H22V15H15V22H9V15H2V9H9Z",
        ["helmet"] = "M2,16A10,10 0 0 1 22,16V19H2Z",
        ["backpack"] = "M8,2H16V5H19V22H5V5H8ZM10,4V5H14V4Z",
        ["vest"] = "M6,2H9L12,6L15,2H18L21,8V22H3V8Z",
        ["shield"] = "M12,1L22,5V11C22,17 17,21 12,23C7,21 2,17 2,11V5Z",
        ["scope"] = "M2,9H22V15H2ZM6,6H10V9H6ZM14,6H18V9H14Z",
        ["barrel"] = "M1,10H23V14H1ZM3,8H6V16H3Z",
        ["gear"] = "M10,1H14V5L17,6L20,3L21,4L18,7L19,10H23V14H19L18,17L21,20L20,21L17,18L14,19V23H10V19L7,18L4,21L3,20L6,17L5,14H1V10H5L6,7L3,4L4,3L7,6L10,5ZM12,8A4,4 0 1 0 12.01,8Z",
        ["rifle"] = "M1,9H20V7H23V12H14V14H11L9,19H5L7,12H1Z",
        ["battery"] = "M3,6H19V9H21V15H19V18H3Z",
        ["chip"] = "M6,6H18V18H6ZM8,2H10V6H8ZM14,2H16V6H14ZM8,18H10V22H8ZM14,18H16V22H14ZM2,8H6V10H2ZM2,14H6V16H2ZM18,8H22V10H18ZM18,14H22V16H18Z",
        ["flask"] = "M9,2H15V8L21,20V22H3V20L9,8Z",
        ["document"] = "M4,1H15L20,6V23H4ZM7,10H17V12H7ZM7,15H17V17H7Z",
        ["gem"] = "M6,3H18L23,9L12,22L1,9Z",
        ["package"] = "M12,1L22,6V18L12,23L2,18V6Z"
    }.ToDictionary(pair => pair.Key, pair => { var geometry = Geometry.Parse(pair.Value); geometry.Freeze(); return geometry; });

    /// <summary>
    /// An icon kind missing from the table falls back to the package shape.
    /// </summary>
    internal static Geometry IconGeometry(EconomyItem item) => Geometries.GetValueOrDefault(EconomyItemPresentation.IconKind(item)) ?? Geometries["package"];

    /// <summary>Icon colours follow the item's group: ammunition, keys, medical, equipment, materials, other.</summary>
    private static (Brush Foreground, Brush Background, Brush Border) Tint(EconomyItem item) => EconomyItemPresentation.Group(item) switch
    {
        "子弹" => Tints[0],
        "钥匙" => Tints[1],
        "医疗" => Tints[2],
        "装备" => Tints[3],
        "材料" => Tints[4],
        _ => Tints[5]
    };

    /// <summary>
    /// The order must match the indices in Tint. Each entry is foreground, background and border in
    /// that order, and the last entry covers every unlisted group.
    /// </summary>
    private static readonly (Brush, Brush, Brush)[] Tints =
    [
        (Brush("#9A6B0E"), Brush("#FBF3E2"), Brush("#EBD9B0")),
        (Brush("#2F5E9E"), Brush("#E9F0FA"), Brush("#C5D5EC")),
        (Brush("#B6414D"), Brush("#FBECEE"), Brush("#EFC9CE")),
        (Brush("#247653"), Brush("#E5F0E9"), Brush("#C3DACB")),
        (Brush("#6A4FA0"), Brush("#F0EBF8"), Brush("#D6CBEA")),
        (Brush("#5B6770"), Brush("#EEF1F3"), Brush("#D3D9DD"))
    ];

    /// <summary>
    /// Each accessor runs Tint again, so one icon resolves its group three times.
    /// </summary>
    internal static Brush IconForeground(EconomyItem item) => Tint(item).Foreground;
    internal static Brush IconBackground(EconomyItem item) => Tint(item).Background;
    internal static Brush IconBorder(EconomyItem item) => Tint(item).Border;
}
