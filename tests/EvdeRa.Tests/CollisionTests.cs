/*
 * These tests run the collision detector on z-axis cylinders, a rounded prism and an arc sweep.
 * Each test checks the relation, and where the solids are apart, the distance and nearest points.
 * Analyze is tested on body lists for invalid bodies, group skipping and the maximum distance. The
 * last test checks that a bad tolerance or option throws.
 */
using EvdeRa.Collision;
using Xunit;

namespace EvdeRa.Tests;

public class CollisionTests
{
    /// <summary>
    /// Makes a cylinder 10 long along z at the given x, radius 2 by default, so two drills touch
    /// when their x values differ by twice the radius.
    /// </summary>
    private static Cylinder Drill(double x, double radius = 2) => new(new(x, 0, 0), new(x, 0, 10), radius);

    [Fact]
    public void EvaluateClassifiesOverlapTouchAndGap()
    {
        // Offsets 3, 4 and 7 against a radius sum of 4 give overlap, touch and a gap of 3.
        var overlap = CollisionDetector.Evaluate(Drill(0), Drill(3));
        var touch = CollisionDetector.Evaluate(Drill(0), Drill(4));
        var apart = CollisionDetector.Evaluate(Drill(0), Drill(7));

        Assert.Equal(CollisionRelation.Overlapping, overlap.Relation);
        Assert.Equal(CollisionRelation.Touching, touch.Relation);
        Assert.Equal(CollisionRelation.Separated, apart.Relation);
        Assert.Equal(3, apart.Distance!.Value, 6);
        // The nearest points lie on the facing surfaces, x = 0 + 2 and x = 7 - 2.
        Assert.Equal(2, apart.FirstPoint!.Value.X, 6);
        Assert.Equal(5, apart.SecondPoint!.Value.X, 6);
    }

    [Fact]
    public void CylinderAgainstPrismMeasuresCornerGap()
    {
        var prism = new RoundedRectanglePrism(new(10, 10, 0), new(1, 0, 0), new(0, 1, 0), new(0, 0, 1), 4, 4, 5, 0);
        var contact = CollisionDetector.Evaluate(Drill(0, 1), prism);

        Assert.Equal(CollisionRelation.Separated, contact.Relation);
        // The prism corner nearest the axis lies at (8, 8), sqrt(64 + 64) from the axis at (0, 0),
        // less the drill radius 1.
        Assert.Equal(Math.Sqrt(128) - 1, contact.Distance!.Value, 5);
    }

    [Fact]
    public void AnalyzeListsInvalidBodiesAndSkipsThemInPairs()
    {
        var bodies = new[]
        {
            new CollisionBody(Drill(0)),
            new CollisionBody(Drill(3)),
            new CollisionBody(new Cylinder(new(1, 0, 0), new(1, 0, 0), 2)),
            new CollisionBody(Drill(50)),
        };

        var report = CollisionDetector.Analyze(bodies);

        Assert.Equal([2], report.InvalidBodies);
        var pair = Assert.Single(report.Contacts);
        // Drill(50) is far from every body, so only the overlapping pair (0, 1) is listed.
        Assert.Equal((0, 1, CollisionRelation.Overlapping), (pair.FirstIndex, pair.SecondIndex, pair.Contact.Relation));
    }

    [Fact]
    public void AnalyzeSkipsPairsOfOneGroupAndKeepsNearGapsWithinMaximumDistance()
    {
        // Bodies 0 and 1 share group 1, so their overlap is not reported.
        var bodies = new[] { new CollisionBody(Drill(0), 1), new CollisionBody(Drill(3), 1), new CollisionBody(Drill(8)) };

        var report = CollisionDetector.Analyze(bodies, new CollisionOptions { MaximumDistance = 1.5 });

        var pair = Assert.Single(report.Contacts);
        // Body 2 is 8 - 3 - 4 = 1 from body 1, within 1.5, and 8 - 4 = 4 from body 0, beyond it.
        Assert.Equal((1, 2, CollisionRelation.Separated), (pair.FirstIndex, pair.SecondIndex, pair.Contact.Relation));
        Assert.Equal(1, pair.Contact.Distance!.Value, 6);
    }

    [Fact]
    public void ArcSweepAgainstCylinderAndPrism()
    {
        // A groove of centerline radius 10 around the origin, a quarter turn from +X to +Y, 2 wide.
        var arc = new PlanarArcSweep(new(0, 0, 0), new(10, 0, 0), new(0, 10, 0), new(0, 0, 1), ArcDirection.CounterClockwise, new(0, 0, 1), 5, 10, 1);

        // (7.07, 7.07) lies about 10 from the origin at 45 degrees, on the groove centreline.
        var onGroove = CollisionDetector.Evaluate(new Cylinder(new(7.07, 7.07, 1), new(7.07, 7.07, 4), 0.5), arc);
        var besideGroove = CollisionDetector.Evaluate(arc, new Cylinder(new(0, -10, 1), new(0, -10, 4), 0.5));
        var prism = CollisionDetector.Evaluate(new RoundedRectanglePrism(new(14, 0, 0), new(1, 0, 0), new(0, 1, 0), new(0, 0, 1), 2, 2, 5, 0), arc);
        // This cylinder's axis leans away from the plane normal, so the pair is reported
        // unsupported rather than measured.
        var tilted = CollisionDetector.Evaluate(new Cylinder(new(10, 0, 1), new(11, 0, 4), 0.5), arc);

        Assert.Equal(CollisionRelation.Overlapping, onGroove.Relation);
        Assert.Equal(CollisionRelation.Separated, besideGroove.Relation);
        // The arc's nearest point to (0, -10) is its start (10, 0), sqrt(200) away, less the
        // groove half-width 1 and the cylinder radius 0.5.
        Assert.Equal(Math.Sqrt(200) - 1.5, besideGroove.Distance!.Value, 6);
        Assert.Equal(CollisionRelation.Separated, prism.Relation);
        // The prism's face at x = 13 is 2 beyond the groove's outer edge at radius 11.
        Assert.Equal(2, prism.Distance!.Value, 6);
        Assert.Equal(CollisionUnsupportedReason.AxesNotAligned, tilted.UnsupportedReason);
    }

    [Fact]
    public void InvalidToleranceAndOptionsAreRefused()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => CollisionDetector.Evaluate(Drill(0), Drill(3), new CollisionTolerance { Direction = 0.01 }));
        Assert.Throws<ArgumentOutOfRangeException>(() => CollisionDetector.Analyze([], new CollisionOptions { MaximumDistance = double.NaN }));
    }
}
