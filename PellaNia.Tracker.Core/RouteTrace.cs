namespace PellaNia.Tracker.Core;

// Where a job actually ran, sampled while it is in progress.
public sealed class RouteTrace
{
    /// <summary>
    /// Cap on stored points; going over it triggers Thin.
    /// </summary>
    private const int MaxPoints = 2000;
    // Short runs stay on roughly this spacing. When the cap is hit the scale
    // doubles and existing points are thinned, so a long drive still
    // covers the whole distance within the limit instead of being dropped.
    private readonly List<int[]> points = [];
    /// <summary>
    /// Minimum distance in world units between stored points; it doubles each time the route is
    /// thinned.
    /// </summary>
    private double step = 120;
    public RouteTrace() { }

    public void Reset()
    {
        points.Clear();
        step = 120;
    }

    public void Add(double x, double z)
    {
        if (!double.IsFinite(x) || !double.IsFinite(z))
            return;

        if (points.Count > 0)
        {
            var last = points[^1];
            var dx = x - last[0];
            var dz = z - last[1];
            // Compared squared to avoid a square root per sample.
            if (dx * dx + dz * dz < step * step)
                return;
        }

        // Coordinates are rounded to whole units to keep the payload small.
        points.Add([(int)Math.Round(x), (int)Math.Round(z)]);
        if (points.Count > MaxPoints)
            Thin();
    }

    public IReadOnlyList<int[]> Finish(double x, double z)
    {
        // Copied, so the end point added here never ends up in the live trace.
        var route = new List<int[]>(points);
        if (double.IsFinite(x) && double.IsFinite(z))
        {
            var end = new[] { (int)Math.Round(x), (int)Math.Round(z) };
            // The end point is only added if it differs from the last point after rounding.
            if (route.Count == 0 || route[^1][0] != end[0] || route[^1][1] != end[1])
                route.Add(end);
        }
        return route;
    }

    private void Thin()
    {
        var thinned = new List<int[]>(points.Count / 2 + 1);
        // Keeps every other point, so 2001 points become 1001.
        for (var i = 0; i < points.Count; i += 2)
            thinned.Add(points[i]);

        // keep the last sampled point so the end of the route isn't cut off
        if (thinned[^1] != points[^1])
            thinned.Add(points[^1]);

        points.Clear();
        points.AddRange(thinned);
        // Doubling the spacing keeps new samples about as sparse as the thinned ones.
        step *= 2;
    }
}
