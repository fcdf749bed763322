/*
 * Registers a map screenshot against stored SIFT reference features and, on success, returns an
 * affine transform from reference pixels to screenshot pixels, plus projected catalog points.
 * References come either from a bundle on disk (a JSON index over one binary file) or are
 * extracted from a supplied image as two overview scales and overlapping square detail tiles.
 * Detail tiles can be extracted lazily, one per Match call that gets past the overviews. Match
 * tries the last reference that gave FullMapEvidence, then overviews, then details ranked by match
 * count, and stops at the first result with FullMapEvidence. Otherwise it returns the best
 * attempt.
 */
using OpenCvSharp;
using OpenCvSharp.Features2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace BrineVel.App.MapTracking;

internal sealed class MapRegistration : IDisposable
{
    /// <summary>
    /// Points are in full-resolution reference coordinates. Scale is reference pixels per extracted
    /// pixel and widens the RANSAC and error thresholds; for example, a 4096-wide image extracted
    /// at edge 1024 gets Scale 4.0.
    /// </summary>
    private sealed record Reference(string Key,double Scale,Point2f[] Points,Mat Descriptors);
    /// <summary>
    /// Owns its descriptor Mat. Points are already mapped back to the caller's original image size.
    /// </summary>
    private sealed record Features(Point2f[] Points,Mat Descriptors) : IDisposable
    {
        public void Dispose()=>Descriptors.Dispose();
    }
    private readonly Candidate[] catalog;
    private readonly List<Reference> references=[];
    /// <summary>
    /// Positional SIFT arguments: 2048 features, 4 octave layers, contrast threshold, edge
    /// threshold 10, sigma 1.6.
    /// </summary>
    private readonly SIFT sift=SIFT.Create(2048,4,0.0066667,10.0,1.6);
    private readonly BFMatcher bf=new(NormTypes.L2);
    /// <summary>
    /// Key and edge of the last evaluation with FullMapEvidence. The next Match starts there; this
    /// is cleared when a Match ends without such evidence.
    /// </summary>
    private string? recent;
    private int recentEdge=1024;
    /// <summary>
    /// Enables the extra reciprocal and strict retries in Match for results with 25 or more
    /// matches.
    /// </summary>
    private readonly bool localReference;
    /// <summary>
    /// Corner extent of the reference map used in Fit to find which part of the map is on screen.
    /// It stays 1024×1024 for bundle references.
    /// </summary>
    private readonly int referenceWidth=1024,referenceHeight=1024;
    /// <summary>
    /// Private clone of the reference image, kept only until every queued tile has been extracted.
    /// </summary>
    private Mat? detailImage;
    private readonly Queue<Rect> pendingDetails=new();
    internal int PreparedDetailCount=>references.Count(r=>r.Key.StartsWith("detail:"));
    /// <summary>
    /// Loads the bundle. Descriptors are copied into Mats that live until Dispose.
    /// </summary>
    public MapRegistration(string assets)
    {
        Cv2.SetNumThreads(4);
        using var index=JsonDocument.Parse(File.ReadAllText(Path.Combine(assets,"reference-features.json")));
        var bytes=File.ReadAllBytes(Path.Combine(assets,"reference-features.f32"));
        // The first 8 bytes must match the expected format tag before any offsets are trusted.
        if(System.Text.Encoding.ASCII.GetString(bytes,0,8)!="DLMAPF01") throw new InvalidDataException("Unknown reference binary format.");
        foreach(var v in index.RootElement.GetProperty("variants").EnumerateArray())
        {
            int count=v.GetProperty("count").GetInt32();
            int pointOffset=v.GetProperty("keypoint_offset_bytes").GetInt32();
            int descriptorOffset=v.GetProperty("descriptor_offset_bytes").GetInt32();
            // Each descriptor row is 128 float32 values (512 bytes), so 2000 descriptors need
            // 1,024,000 bytes after their offset within the file.
            if(v.GetProperty("descriptor_dimensions").GetInt32()!=128||pointOffset<8||descriptorOffset<8||descriptorOffset+count*128L*4>bytes.Length) throw new InvalidDataException("Invalid reference index.");
            var points=new Point2f[count];
            // Keypoints are stored as consecutive float32 x,y pairs, 8 bytes per point, read in
            // platform byte order.
            for(int i=0;i<count;i++)points[i]=new(BitConverter.ToSingle(bytes,pointOffset+i*8),BitConverter.ToSingle(bytes,pointOffset+i*8+4));
            // Copies raw float bytes straight into the freshly allocated, contiguous Mat buffer.
            var descriptors=new Mat(count,128,MatType.CV_32FC1); Marshal.Copy(bytes,descriptorOffset,descriptors.Data,count*128*4);
            references.Add(new(v.GetProperty("key").GetString()!,v.GetProperty("canonical_pixel_scale").GetDouble(),points,descriptors));
        }
        using var candidates=JsonDocument.Parse(File.ReadAllText(Path.Combine(assets,"candidate-points.json")));
        // reference_pixel holds [x, y] in reference-map pixels.
        catalog=candidates.RootElement.GetProperty("points").EnumerateArray().Select(p=>new Candidate(p.GetProperty("id").GetString()!,p.GetProperty("category").GetString()!,p.GetProperty("reference_pixel")[0].GetDouble(),p.GetProperty("reference_pixel")[1].GetDouble())).ToArray();
        // The bundle must contain exactly 22 candidate points and 20 reference variants.
        if(catalog.Length!=22||references.Count!=20) throw new InvalidDataException("Unexpected map bundle counts.");
    }
    /// <summary>
    /// Builds references from an image in memory. The catalog is empty, so accepted results carry
    /// no map points.
    /// </summary>
    public MapRegistration(Mat image,CancellationToken cancellation=default,bool localReference=false,bool progressivePreparation=false)
    {
        this.localReference=localReference;catalog=[];referenceWidth=image.Width;referenceHeight=image.Height;
        try
        {
            foreach(int edge in new[]{1024,2048}.Distinct())
            {
                cancellation.ThrowIfCancellationRequested();
                // The target never exceeds the long side, so nothing is upscaled. An 800×600 image
                // gives target 800 and Scale 1.0 for both overview keys.
                var target=Math.Min(edge,Math.Max(image.Width,image.Height));
                var f=Extract(image,target,image.Width,image.Height);
                references.Add(new("overview:"+edge,Math.Max(image.Width,image.Height)/(double)target,f.Points,f.Descriptors));
            }
            // Tiles are squares of at most 1024 pixels, stepped by three quarters of their size so
            // neighbours overlap by a quarter. The far-edge position is appended so the last tile
            // touches the border. For a width of 2500: step 768, xs = 0, 768, 1476.
            int edge2=Math.Min(1024,Math.Min(image.Width,image.Height));
            int step=Math.Max(1,edge2*3/4);
            var xs=Enumerable.Range(0,(image.Width-edge2)/step+1).Select(i=>i*step).Append(image.Width-edge2).Distinct();
            var ys=Enumerable.Range(0,(image.Height-edge2)/step+1).Select(i=>i*step).Append(image.Height-edge2).Distinct().ToArray();
            foreach(var y in ys)
            {
                foreach(var x in xs)
                {
                    // Queued row by row. Each tile becomes a reference only when PrepareNextDetail
                    // reaches it.
                    cancellation.ThrowIfCancellationRequested();pendingDetails.Enqueue(new(x,y,edge2,edge2));
                }
            }
            // Cloned so the caller may dispose its image after construction.
            detailImage=image.Clone();
            if(!progressivePreparation)while(pendingDetails.Count>0)PrepareNextDetail(cancellation);
        }
        catch
        {
            // Releases any Mats built before the failure, then rethrows.
            Dispose();
            throw;
        }
    }
    /// <summary>
    /// Each call owns its own feature cache and attempt log. The recent key and edge persist across
    /// calls, and so does lazy tile preparation.
    /// </summary>
    public MatchResult Match(Mat input,CancellationToken cancellation=default)
    {
        var clock=System.Diagnostics.Stopwatch.StartNew();
        var cache=new Dictionary<int,Features>();
        var attempts=new List<MatchAttempt>();
        MatchResult? best=null;
        using var gray0=new Mat();
        // This grayscale copy is used only for the contrast check; Extract does its own
        // conversion.
        if(input.Channels()==4)Cv2.CvtColor(input,gray0,ColorConversionCodes.BGRA2GRAY);
        else if(input.Channels()==3)Cv2.CvtColor(input,gray0,ColorConversionCodes.BGR2GRAY);
        else input.CopyTo(gray0);
        Cv2.MeanStdDev(gray0,out _,out var intensity);
        // A standard deviation under one gray level means a nearly flat image, so no matching is
        // attempted.
        if(intensity.Val0<1.0)return new()
        {
            Width=input.Width,Height=input.Height,Reason="insufficient_image_detail"
        };
        // Largest edge used for extraction: the input's long side, capped at 2048.
        int native=Math.Min(2048,Math.Max(input.Width,input.Height));
        using var prepared=new Mat();
        // Inputs larger than 2048 are downscaled once with Lanczos, for example 3840×2160 to
        // 2048×1152. Extract still receives the original size, so feature points stay in
        // full-input coordinates.
        if(Math.Max(input.Width,input.Height)>2048)Cv2.Resize(input,prepared,new Size((int)Math.Round(input.Width*2048.0/Math.Max(input.Width,input.Height)),(int)Math.Round(input.Height*2048.0/Math.Max(input.Width,input.Height))),0,0,InterpolationFlags.Lanczos4);
        else input.CopyTo(prepared);
        // Records reference and edge pairs already fitted, so later passes skip them; this
        // includes the first, recent-reference attempt.
        var tried=new HashSet<(string,int)>();
        try
        {
            // Shares the cache, attempts, best and tried with the enclosing call.
            MatchResult Evaluate(Reference reference,int requested)
            {
                cancellation.ThrowIfCancellationRequested();
                // Features are cached per clamped edge, so each scale is extracted at most once
                // per call.
                int edge=Math.Min(native,requested);tried.Add((reference.Key,edge));
                if(!cache.TryGetValue(edge,out var f))cache[edge]=f=Extract(prepared,edge,input.Width,input.Height);
                var r=Fit(f,reference,input.Width,input.Height,edge);
                attempts.Add(new(reference.Key,edge,r.Matches,r.Inliers,r.Reason,r.Gates.Where(g=>!g.Value).Select(g=>g.Key).ToArray()));
                // A plain fit with at least 20 inliers but no full evidence, or a local-mode fit
                // with 25 or more matches, is retried with mutual matching. The retry replaces the
                // plain fit only if it has full evidence, or if it is accepted and the plain fit
                // was not.
                if(!r.FullMapEvidence&&(r.Inliers>=20||localReference&&r.Matches>=25))
                {
                    var reciprocal=Fit(f,reference,input.Width,input.Height,edge,true);
                    attempts.Add(new(reference.Key+":reciprocal",edge,reciprocal.Matches,reciprocal.Inliers,reciprocal.Reason,reciprocal.Gates.Where(g=>!g.Value).Select(g=>g.Key).ToArray()));
                    if(reciprocal.FullMapEvidence||reciprocal.Accepted&&!r.Accepted)r=reciprocal;
                    if(localReference&&!r.FullMapEvidence&&reciprocal.Matches>=25)
                    {
                        // Strict variant: mutual matching with a tighter 0.55 ratio instead of
                        // 0.65.
                        var strict=Fit(f,reference,input.Width,input.Height,edge,true,.55);
                        attempts.Add(new(reference.Key+":strict",edge,strict.Matches,strict.Inliers,strict.Reason,strict.Gates.Where(g=>!g.Value).Select(g=>g.Key).ToArray()));
                        if(strict.FullMapEvidence||strict.Accepted&&!r.Accepted)r=strict;
                    }
                }
                // Acceptance ranks first, then inlier count. An accepted fit with 30 inliers beats
                // an unaccepted one with 80.
                if(best==null||r.Accepted&&!best.Accepted||r.Accepted==best.Accepted&&r.Inliers>best.Inliers)best=r;
                // Every result shares the same attempts list, so later attempts show up in it too.
                r.Attempts=attempts;r.Milliseconds=clock.Elapsed.TotalMilliseconds;
                if(r.FullMapEvidence){recent=reference.Key;recentEdge=edge;}
                return r;
            }
            // Falls back to the first reference when there is no recent key or it is not found.
            var first=references.FirstOrDefault(r=>r.Key==recent)??references[0];
            var result=Evaluate(first,recent==null?1024:recentEdge);
            if(result.FullMapEvidence)return result;
            // Overviews are tried at 1024 and then at native size, or only at native size when
            // that is 1024 or less.
            foreach(int edge in native>1024?new[]{1024,native}:[native])
            {
                foreach(var r in references.Where(r=>r.Key.StartsWith("overview:")))
                {
                    if(!tried.Contains((r.Key,edge)))
                    {result=Evaluate(r,edge);if(result.FullMapEvidence)return result;}
                }
            }
            // In progressive mode this adds one more tile per call; it does nothing once the queue
            // is empty.
            PrepareNextDetail(cancellation);
            var source=cache[Math.Min(native,1024)];
            // Detail references are ranked by how many ratio-test matches they get against
            // features at edge min(native, 1024).
            var details=references.Where(r=>r.Key.StartsWith("detail:")).OrderByDescending(r=>Good(source.Descriptors,r.Descriptors).Length).ToArray();
            foreach(int edge in native>1024?new[]{1024,native}:[native])
            {
                foreach(var r in details)
                {
                    if(!tried.Contains((r.Key,edge)))
                    {result=Evaluate(r,edge);if(result.FullMapEvidence)return result;}
                }
            }
            // best is non-null because the first Evaluate always sets it.
            recent=null;best!.Attempts=attempts;best.Milliseconds=clock.Elapsed.TotalMilliseconds;return best;
        }
        finally
        {
            // Releases every cached descriptor Mat, including on early return or cancellation.
            foreach(var f in cache.Values)f.Dispose();
        }
    }
    private void PrepareNextDetail(CancellationToken cancellation)
    {
        // Peeks and dequeues only after extraction succeeds, so a cancelled tile stays queued for
        // the next call.
        if(pendingDetails.TryPeek(out var tile))
        {
            cancellation.ThrowIfCancellationRequested();
            using var crop=new Mat(detailImage!,tile);
            var f=Extract(crop,tile.Width,tile.Width,tile.Height);
            // Tile points are shifted by the tile origin into full-image coordinates. Scale is 1.0
            // because the square tile is extracted at its own size.
            references.Add(new($"detail:{tile.X}:{tile.Y}",1.0,f.Points.Select(p=>new Point2f(p.X+tile.X,p.Y+tile.Y)).ToArray(),f.Descriptors));
            pendingDetails.Dequeue();
        }
        if(pendingDetails.Count==0){detailImage?.Dispose();detailImage=null;}
    }
    /// <summary>
    /// Converts to float RGB, downsamples with Gaussian anti-aliasing so the long side equals edge,
    /// then converts to luma and runs SIFT. It keeps one keypoint per pixel bin, caps the set at
    /// 2048, and maps points back to originalWidth × originalHeight.
    /// </summary>
    private Features Extract(Mat input,int edge,int originalWidth,int originalHeight)
    {
        using var gray=new Mat();
        if(input.Channels()==4)Cv2.CvtColor(input,gray,ColorConversionCodes.BGRA2RGB);
        else if(input.Channels()==3)Cv2.CvtColor(input,gray,ColorConversionCodes.BGR2RGB);
        else Cv2.CvtColor(input,gray,ColorConversionCodes.GRAY2RGB);
        using var floatImage=new Mat();gray.ConvertTo(floatImage,MatType.CV_32FC3,1.0/255.0);
        using var resized=new Mat();
        double aspect=input.Width/(double)input.Height;
        // 1920×1080 at edge 1024 gives aspect 1.778, w 1024, h 576.
        int w=aspect>=1?edge:(int)(edge*aspect),h=aspect>=1?(int)(edge/aspect):edge;
        if(w==input.Width&&h==input.Height)floatImage.CopyTo(resized);
        else
        {
            // Blur sigma is (shrink factor − 1) / 2, with a floor of 1e-3. Halving 2048 to 1024
            // gives sigma 0.5 and kernel size max(2, 3) = 3, forced odd.
            double sx=Math.Max((input.Width/(double)w-1)/2,1e-3),sy=Math.Max((input.Height/(double)h-1)/2,1e-3);
            int kx=(int)Math.Max(4*sx,3),ky=(int)Math.Max(4*sy,3);if(kx%2==0)kx++;if(ky%2==0)ky++;
            using var blurred=new Mat();Cv2.GaussianBlur(floatImage,blurred,new Size(kx,ky),sx,sy,BorderTypes.Reflect101);
            Cv2.Resize(blurred,resized,new Size(w,h),0,0,InterpolationFlags.Linear);
        }
        var floats=new float[w*h*3];Marshal.Copy(resized.Data,floats,0,floats.Length);var bytes=new byte[w*h];
        // Luma weights 0.299, 0.587, 0.114, clamped to the byte range.
        for(int i=0;i<bytes.Length;i++)bytes[i]=(byte)Math.Clamp((0.299f*floats[i*3]+0.587f*floats[i*3+1]+0.114f*floats[i*3+2])*255f,0,255);
        using var grayScaled=new Mat(h,w,MatType.CV_8UC1);Marshal.Copy(bytes,0,grayScaled.Data,bytes.Length);
        using var descriptors=new Mat();sift.DetectAndCompute(grayScaled,null,out var keys,descriptors);
        var maxima=new Dictionary<(int x,int y),(float response,float angle)>();
        (int,int) Bin(int i)=>((int)Math.Round(keys[i].Pt.X-.5),(int)Math.Round(keys[i].Pt.Y-.5));
        for(int i=0;i<keys.Length;i++){var b=Bin(i);float response=keys[i].Response,angle=Math.Abs(keys[i].Angle);if(!maxima.TryGetValue(b,out var best)||response>best.response||response==best.response&&angle<best.angle)maxima[b]=(response,angle);}
        // Keeps keypoints equal to their bin's winner. Exact duplicates of that winner all
        // survive.
        var selected=Enumerable.Range(0,keys.Length).Where(i=>{var b=maxima[Bin(i)];return b.response==keys[i].Response&&b.angle==Math.Abs(keys[i].Angle);}).ToArray();
        if(selected.Length>2048)selected=selected.OrderByDescending(i=>keys[i].Response).Take(2048).ToArray();
        var d=new Mat(selected.Length,128,MatType.CV_32FC1);var p=new Point2f[selected.Length];
        // Points use pixel-centre mapping: x = 10 in a 1024-wide resize of a 2048-wide input gives
        // 10.5 × 2 − 0.5 = 20.5 before scaling to the original size. Descriptors are
        // L1-normalized, square-rooted with a 1e-6 floor, then L2-normalized.
        for(int k=0;k<selected.Length;k++){int i=selected[k];p[k]=new Point2f((float)(((keys[i].Pt.X+.5)*input.Width/w-.5)*originalWidth/input.Width),(float)(((keys[i].Pt.Y+.5)*input.Height/h-.5)*originalHeight/input.Height));float sum=0;for(int j=0;j<128;j++)sum+=MathF.Abs(descriptors.At<float>(i,j));float n=0;for(int j=0;j<128;j++){float root=MathF.Sqrt(Math.Max(descriptors.At<float>(i,j)/Math.Max(sum,1e-6f),1e-6f));d.Set(k,j,root);n+=root*root;}n=Math.Max(MathF.Sqrt(n),1e-6f);for(int j=0;j<128;j++)d.Set(k,j,d.At<float>(k,j)/n);}
        return new(p,d);
    }
    private DMatch[] Good(Mat source,Mat target)
    {
        // kNN with k = 2 needs at least two rows on each side.
        if(source.Rows<2||target.Rows<2)return [];
        // Ratio test: the nearest neighbour is kept when closer than 0.75 of the second nearest.
        return bf.KnnMatch(source,target,2).Where(p=>p.Length==2&&p[0].Distance<0.75*p[1].Distance).Select(p=>p[0]).ToArray();
    }
    private DMatch[] Reciprocal(Mat source,Mat target,double ratio)
    {
        if(source.Rows<2||target.Rows<2)return [];
        var reverse=bf.Match(target,source).ToDictionary(m=>m.QueryIdx,m=>m.TrainIdx);
        // Besides the ratio test, the reference descriptor's own nearest source descriptor must be
        // the same source row (mutual nearest neighbours).
        return bf.KnnMatch(source,target,2).Where(p=>p.Length==2&&p[0].Distance<ratio*p[1].Distance&&reverse.TryGetValue(p[0].TrainIdx,out var trainQuery)&&trainQuery==p[0].QueryIdx).Select(p=>p[0]).ToArray();
    }
    private MatchResult Fit(Features features,Reference reference,int width,int height,int edge,bool reciprocal=false,double ratio=0.65)
    {
        var result=new MatchResult{Reference=reference.Key,Edge=edge,Width=width,Height=height,Features=features.Points.Length,LocalReference=localReference};
        if(features.Points.Length<25){result.Reason="fewer_than_25_features";return result;}
        var matches=reciprocal?Reciprocal(features.Descriptors,reference.Descriptors,ratio):Good(features.Descriptors,reference.Descriptors);
        result.Matches=matches.Length;
        if(matches.Length<25){result.Reason="fewer_than_25_correspondences";return result;}
        var all=Enumerable.Range(0,matches.Length).ToArray();
        // A fixed seed makes the Fisher–Yates shuffle, and so the fit/holdout split, repeatable
        // for the same matches.
        var random=new Random(20261015);
        for(int i=all.Length-1;i>0;i--){int j=random.Next(i+1);(all[i],all[j])=(all[j],all[i]);}
        // Every fifth shuffled match is held out: 50 matches give 10 held out and 40 for fitting.
        // With at least 25 matches, the holdout is never empty.
        var holdout=all.Where((_,i)=>i%5==0).ToArray();
        var fitIndices=all.Where((_,i)=>i%5!=0).ToArray();
        var source=matches.Select(m=>features.Points[m.QueryIdx]).ToArray();
        var target=matches.Select(m=>reference.Points[m.TrainIdx]).ToArray();
        using var fitSource=InputArray.Create(fitIndices.Select(i=>source[i]).ToArray());
        using var fitTarget=InputArray.Create(fitIndices.Select(i=>target[i]).ToArray());
        // A fixed RNG seed keeps RANSAC repeatable.
        using var mask=new Mat();Cv2.SetTheRNG(7);
        // Fits rotation, uniform scale and translation from screen to reference, with an inlier
        // threshold of 2 × Scale reference pixels, 5000 iterations, 0.999 confidence and 10
        // refinement steps.
        using var h=Cv2.EstimateAffinePartial2D(fitSource,fitTarget,mask,RobustEstimationAlgorithms.RANSAC,2*reference.Scale,5000,0.999,10);
        if(h==null||h.Empty()){result.Reason="affine_estimation_failed";return result;}
        var m=ToArray(h);
        // The determinant must be positive, which rejects mirrored and collapsed transforms.
        if(m.Any(x=>!double.IsFinite(x))||m[0]*m[4]-m[1]*m[3]<=1e-12){result.Reason="invalid_transform";return result;}
        using var inverseMat=new Mat();Cv2.InvertAffineTransform(h,inverseMat);var inv=ToArray(inverseMat);
        // Mask entry i corresponds to position i in fitIndices.
        var inliers=fitIndices.Where((_,i)=>mask.At<byte>(i)!=0).Select(i=>source[i]).ToArray();
        var hull=inliers.Length>=3?Cv2.ConvexHull(inliers):[];
        double inlierArea=hull.Length>=3?Math.Abs(Cv2.ContourArea(hull)):0;
        // Reference map corners projected into the screen; clipped to the screen rectangle, they
        // give the visible part of the map.
        var projected=new[]{new Point2f(0,0),new Point2f(referenceWidth,0),new Point2f(referenceWidth,referenceHeight),new Point2f(0,referenceHeight)}.Select(p=>Transform(inv,p.X,p.Y)).ToArray();
        var sourceQuad=new[]{new Point2f(0,0),new Point2f(width,0),new Point2f(width,height),new Point2f(0,height)};
        float visibleArea=Cv2.IntersectConvexConvex(projected,sourceQuad,out var visiblePolygon,true);
        // Area of the inlier hull lying inside the visible map region.
        float mapOverlap=visibleArea>0&&hull.Length>=3&&visiblePolygon.Length>=3?Cv2.IntersectConvexConvex(hull,visiblePolygon,out _,true):0;
        // Holdout errors are measured both ways: in reference pixels through m and in screen
        // pixels through the inverse.
        var heldOut=holdout.Select(i=>Distance(Transform(m,source[i].X,source[i].Y),target[i])).ToArray();
        var heldScreen=holdout.Select(i=>Distance(Transform(inv,target[i].X,target[i].Y),source[i])).ToArray();
        result.FitCount=fitIndices.Length;result.HeldOut=holdout.Length;result.Inliers=inliers.Length;result.InlierRatio=(double)inliers.Length/fitIndices.Length;
        // Consistency is the fraction of held-out matches within 3 × Scale reference pixels.
        result.ScreenMedian=Percentile(heldScreen,.5);result.ScreenP80=Percentile(heldScreen,.8);result.ReferenceMedian=Percentile(heldOut,.5);result.ReferenceConsistency=heldOut.Count(e=>e<3*reference.Scale)/(double)holdout.Length;
        result.Coverage=inlierArea/(width*(double)height);result.VisibleMapArea=visibleArea;result.MapCoverage=visibleArea>0?mapOverlap/visibleArea:0;
        result.SpanX=inliers.Length==0?0:(inliers.Max(p=>p.X)-inliers.Min(p=>p.X))/width;result.SpanY=inliers.Length==0?0:(inliers.Max(p=>p.Y)-inliers.Min(p=>p.Y))/height;
        // The upright gate allows under 0.04 radians of rotation. Acceptance needs every gate to
        // pass.
        result.Gates=new(){["upright_map"]=Math.Abs(Math.Atan2(inv[3],inv[0]))<.04,["minimum_inliers"]=result.Inliers>=20,["fit_inlier_ratio"]=result.InlierRatio>=.5,["reference_median_error"]=result.ReferenceMedian<2*reference.Scale,["reference_consistency"]=result.ReferenceConsistency>=.6,["visible_map_coverage"]=result.MapCoverage>.1,["screen_median_error"]=result.ScreenMedian<=3,["screen_p80_error"]=result.ScreenP80<=6};
        result.Accepted=result.Gates.Values.All(v=>v);result.Reason=result.Accepted?"alignment_accepted":"alignment_quality_gate_failed";
        if(result.Accepted)
        {
            result.ReferenceToSource=inv;
            // A point is flagged on screen when it lands in [0, width) × [0, height).
            result.Points=catalog.Select(p=>{var q=Transform(inv,p.X,p.Y);return new MapPoint(p.Id,p.Category,q.X,q.Y,q.X>=0&&q.Y>=0&&q.X<width&&q.Y<height);}).ToArray();
        }
        return result;
    }
    /// <summary>
    /// m is a row-major 2×3 affine matrix.
    /// </summary>
    public static Point2f Transform(double[] m,double x,double y)=>new((float)(m[0]*x+m[1]*y+m[2]),(float)(m[3]*x+m[4]*y+m[5]));
    public static double Distance(Point2f a,Point2f b)=>Math.Sqrt(Math.Pow(a.X-b.X,2)+Math.Pow(a.Y-b.Y,2));
    private static double[] ToArray(Mat matrix)=>Enumerable.Range(0,6).Select(i=>matrix.At<double>(i/3,i%3)).ToArray();
    /// <summary>
    /// Linear interpolation between ranks: for 5 values at 0.8, rank 3.2 gives sorted[3] + 0.2 ×
    /// (sorted[4] − sorted[3]).
    /// </summary>
    private static double Percentile(double[] values,double percentile)
    {var sorted=values.Order().ToArray();double rank=(sorted.Length-1)*percentile;int lower=(int)rank;return sorted[lower]+(sorted[Math.Min(lower+1,sorted.Length-1)]-sorted[lower])*(rank-lower);}
    /// <summary>
    /// Releases the tile clone, every reference descriptor Mat, SIFT and the matcher.
    /// </summary>
    public void Dispose()
    {
        detailImage?.Dispose();detailImage=null;pendingDetails.Clear();
        foreach(var r in references)r.Descriptors.Dispose();sift.Dispose();bf.Dispose();
    }
}
