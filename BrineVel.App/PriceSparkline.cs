/*
 * Draws a time-windowed price line from an array of historical quotes, optionally with price
 * gridlines, time labels and a hover tooltip. OnRender and OnMouseMove both filter the quotes to
 * the WindowStart–WindowEnd range and sort them by time, then map them to pixel positions with
 * PlotPoints. Because the filtering and ordering match, index i in the points array is always
 * rows[i], which LineSegments, the selection marker and the tooltip rely on. Every dependency
 * property triggers a re-render when it changes.
 */
using System.Windows; using System.Windows.Media;
namespace BrineVel.App;
public sealed class PriceSparkline : FrameworkElement {
    /// <summary>
    /// Only a HistoricalQuote array is drawn; any other value is treated as no data.
    /// </summary>
    public static readonly DependencyProperty PointsProperty=DependencyProperty.Register(nameof(Points),typeof(object),typeof(PriceSparkline),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty WindowStartProperty=DependencyProperty.Register(nameof(WindowStart),typeof(DateTimeOffset?),typeof(PriceSparkline),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty WindowEndProperty=DependencyProperty.Register(nameof(WindowEnd),typeof(DateTimeOffset?),typeof(PriceSparkline),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ShowAxesProperty=DependencyProperty.Register(nameof(ShowAxes),typeof(bool),typeof(PriceSparkline),new FrameworkPropertyMetadata(false,FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// -1 means no selection; the marker is drawn only in axes mode and only when the index is
    /// within the plotted points.
    /// </summary>
    public static readonly DependencyProperty SelectedPointIndexProperty=DependencyProperty.Register(nameof(SelectedPointIndex),typeof(int),typeof(PriceSparkline),new FrameworkPropertyMetadata(-1,FrameworkPropertyMetadataOptions.AffectsRender));
    public object? Points { get => GetValue(PointsProperty); set => SetValue(PointsProperty,value); }
    public DateTimeOffset? WindowStart { get => (DateTimeOffset?)GetValue(WindowStartProperty); set => SetValue(WindowStartProperty,value); }
    public DateTimeOffset? WindowEnd { get => (DateTimeOffset?)GetValue(WindowEndProperty); set => SetValue(WindowEndProperty,value); }
    public bool ShowAxes { get => (bool)GetValue(ShowAxesProperty); set => SetValue(ShowAxesProperty,value); }
    public int SelectedPointIndex { get => (int)GetValue(SelectedPointIndexProperty); set => SetValue(SelectedPointIndexProperty,value); }
    internal static Point[] PlotPoints(BrineVel.Economy.HistoricalQuote[]? rows,DateTimeOffset? start,DateTimeOffset? end,Size size) {
        // Returns no points when either bound is missing, the window has zero or negative length,
        // or the area is under 2 px in either direction.
        if(start is not {} from||end is not {} to||to<=from||size.Width<2||size.Height<2) return [];
        var ordered=(rows??[]).Where(r=>r.ObservedAt>=from&&r.ObservedAt<=to).OrderBy(r=>r.ObservedAt).ToArray();
        if(ordered.Length<2) return [];
        var min=ordered.Min(r=>r.SalePrice);var max=ordered.Max(r=>r.SalePrice);
        // X is the row's fraction of the window times the width, and Y inverts price so the
        // maximum sits 3 px from the top. Example: window 0–100 s, width 200, height 106, prices
        // 10–20: a row at 25 s priced 15 maps to (50, 53). A flat series is drawn at mid-height.
        return [.. ordered.Select(r=>new Point((r.ObservedAt-from).TotalSeconds/(to-from).TotalSeconds*size.Width,max==min?size.Height/2:3+(double)((max-r.SalePrice)/(max-min))*Math.Max(0,size.Height-6)))];
    }
    /// <summary>
    /// Axis mode leaves 64 px left, 30 top, 17 right and 44 bottom for labels. The 2 px floor keeps
    /// PlotPoints from rejecting the size.
    /// </summary>
    private Rect PlotArea => ShowAxes ? new(64,30,Math.Max(2,ActualWidth-81),Math.Max(2,ActualHeight-74)) : new(0,0,Math.Max(2,ActualWidth),Math.Max(2,ActualHeight));
    private BrineVel.Economy.HistoricalQuote[] ActualPoints => Points is BrineVel.Economy.HistoricalQuote[] points?points.Where(r=>WindowStart is {} start&&WindowEnd is {} end&&r.ObservedAt>=start&&r.ObservedAt<=end).OrderBy(r=>r.ObservedAt).ToArray():[];
    private FormattedText Text(string value,Brush? brush=null) => new(value,System.Globalization.CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),11,brush??(Brush)FindResource("MutedTextBrush"),VisualTreeHelper.GetDpi(this).PixelsPerDip);
    protected override void OnRender(DrawingContext dc) {
        base.OnRender(dc);var area=PlotArea;var rows=ActualPoints;
        Point[] points=PlotPoints(rows,WindowStart,WindowEnd,area.Size);
        if(points.Length<2) {var empty=Text(ShowAxes?"历史不足，暂不展示走势":"历史不足");dc.DrawText(empty,new(ShowAxes?Math.Max(0,(ActualWidth-empty.Width)/2):0,Math.Max(0,(ActualHeight-empty.Height)/2)));return;}
        if(ShowAxes) {
            var grid=new Pen((Brush)FindResource("BorderBrush"),1);
            // Uses the same rows as PlotPoints, so gridline labels line up with the plotted line.
            var min=rows.Min(r=>r.SalePrice);var max=rows.Max(r=>r.SalePrice);
            dc.DrawText(Text("价格（哈夫币）"),new(area.Left,0));
            // Four gridlines at the same 3 px inset, labelled from max down to min. Values of at
            // least 10000 are divided by 10000 and suffixed, so max 30000 and min 0 give 3万, 2万,
            // 1万, 0.
            for(int i=0;i<4;i++) {double y=area.Top+3+i/3.0*(area.Height-6);decimal value=max-(max-min)*i/3;var label=Text(value>=10000?$"{value/10000:0.##}万":value.ToString("N0"));dc.DrawLine(grid,new(area.Left,y),new(area.Right,y));dc.DrawText(label,new(Math.Max(0,area.Left-label.Width-10),y-label.Height/2));}
            dc.DrawLine(grid,new(area.Left,area.Bottom),new(area.Right,area.Bottom));
            int xCount=ActualWidth<420?3:5;
            // Ticks are spaced evenly across the window and shown in local time. Labels are
            // clamped so they stay inside the control.
            for(int i=0;i<xCount;i++){double ratio=i/(double)(xCount-1);var stamp=(WindowStart!.Value.AddTicks((long)((WindowEnd!.Value-WindowStart!.Value).Ticks*ratio))).ToLocalTime();var label=Text(stamp.ToString("MM-dd HH:mm"));double x=area.Left+ratio*area.Width;dc.DrawText(label,new(Math.Clamp(x-label.Width/2,0,Math.Max(0,ActualWidth-label.Width)),area.Bottom+12));}
        }
        // The clip is 3 px wider on each side than the plot area, so strokes at the first and last
        // points are not cut flush.
        dc.PushClip(new RectangleGeometry(new Rect(area.Left-3,area.Top,area.Width+6,area.Height)));
        var pen=new Pen((Brush)FindResource("PrimaryBrush"),ShowAxes?1.8:1.6){LineJoin=PenLineJoin.Round};var hatch=pen.Clone();hatch.DashStyle=DashStyles.Dash;hatch.Brush=(Brush)FindResource("MutedTextBrush");
        // Estimated segments use the dashed muted pen, and all others use the solid primary pen.
        foreach(var(firstIndex,secondIndex,estimated) in LineSegments(rows)) dc.DrawLine(estimated?hatch:pen,new(area.Left+points[firstIndex].X,area.Top+points[firstIndex].Y),new(area.Left+points[secondIndex].X,area.Top+points[secondIndex].Y));
        if(ShowAxes&&SelectedPointIndex>=0&&SelectedPointIndex<points.Length) dc.DrawEllipse((Brush)FindResource("PrimaryBrush"),new Pen((Brush)FindResource("TextBrush"),1),new(area.Left+points[SelectedPointIndex].X,area.Top+points[SelectedPointIndex].Y),4,4);
        dc.Pop();
    }
    internal static (int FirstIndex,int SecondIndex,bool Estimated)[] LineSegments(BrineVel.Economy.HistoricalQuote[] rows) {
        // Consecutive rows more than 3 hours apart, or from different sources, form an estimated
        // segment. Rows at 10:00 and 14:00 are 4 h apart, so that segment is dashed. Fewer than
        // two rows yield no segments.
        double gapSeconds=TimeSpan.FromHours(3).TotalSeconds;
        return Enumerable.Range(1,Math.Max(0,rows.Length-1)).Select(i=>(i-1,i,(rows[i].ObservedAt-rows[i-1].ObservedAt).TotalSeconds>gapSeconds||rows[i].Source!=rows[i-1].Source)).ToArray();
    }
    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e) {
        base.OnMouseMove(e);
        if(!ShowAxes) return;
        var rows=ActualPoints;var points=PlotPoints(rows,WindowStart,WindowEnd,PlotArea.Size);
        // An empty result also covers windows with only one quote.
        if(points.Length==0){ToolTip="历史不足";return;}
        var cursor=e.GetPosition(this);
        // Only horizontal distance counts. On a tie MinBy keeps the earlier index.
        int nearest=Enumerable.Range(0,points.Length).MinBy(i=>Math.Abs(points[i].X+PlotArea.Left-cursor.X));
        SelectedPointIndex=nearest;var row=rows[nearest];
        ToolTip=$"{row.ObservedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}\n{EconomyShell.Money(row.SalePrice)} 哈夫币\n{row.Source} · 实际报价点";
    }
}
