using System;
using Rhino;
using Rhino.Geometry;

namespace AssetLibrary.Figurines;

/// <summary>
/// Parametric figurines: a skeletal pose expanded into one closed mesh of lofted
/// capsule limbs and head, with read heights so their scale is believable. Units:
/// metres (matching the asset library); the pose is defined for a 1.75 m adult.
/// Cyclists and wheelchair users convey moving and sitting figures.
/// </summary>
internal static class Figures
{
    public const string Version = "v2";

    /// <summary>A body-build profile. Height is read against an ~1.75 m adult, so the
    /// built mesh keeps real dimensions when scaled (a child is shorter, so it is small).</summary>
    public record Body(double Height, double Shoulders, double Hips, double HeadScale, bool Female, bool Dress = false)
    {
        public static readonly Body Man = new(1.78, 1.0, 1.0, 1.0, false);
        public static readonly Body Woman = new(1.66, 0.88, 1.08, 0.97, true);
        public static readonly Body Child = new(1.15, 0.80, 0.85, 1.28, false);
    }

    /// <summary>Joint positions for a person facing -Y (toes toward -Y), centred on X = 0.
    /// Lateral offsets are at the 1.75 m reference; <see cref="Body.Shoulders"/> and
    /// <see cref="Body.Hips"/> scale them per build for the arms and the legs.</summary>
    public class Pose
    {
        public Point3d Pelvis, Chest;
        public Point3d Neck, Head;
        public Point3d ShoulderL, ElbowL, HandL;
        public Point3d ShoulderR, ElbowR, HandR;
        public Point3d HipL, KneeL, AnkleL, ToeL;
        public Point3d HipR, KneeR, AnkleR, ToeR;
    }

    private static Point3d P(double x, double y, double z) => new(x, y, z);

    private static Pose Standing() => new()
    {
        Pelvis = P(0, 0, 0.95), Chest = P(0, 0, 1.26),
        Neck = P(0, 0, 1.47), Head = P(0, -0.01, 1.62),
        ShoulderL = P(0.19, 0, 1.41), ElbowL = P(0.22, 0.02, 1.13), HandL = P(0.23, 0, 0.86),
        ShoulderR = P(-0.19, 0, 1.41), ElbowR = P(-0.22, 0.02, 1.13), HandR = P(-0.23, 0, 0.86),
        HipL = P(0.09, 0, 0.92), KneeL = P(0.10, -0.01, 0.50), AnkleL = P(0.10, 0.02, 0.08), ToeL = P(0.11, -0.13, 0.03),
        HipR = P(-0.09, 0, 0.92), KneeR = P(-0.10, -0.01, 0.50), AnkleR = P(-0.10, 0.02, 0.08), ToeR = P(-0.11, -0.13, 0.03),
    };

    private static Pose Walking(bool mirror = false)
    {
        // Left leg forward mid-stride, right leg back; opposite arm swing.
        var p = new Pose
        {
            Pelvis = P(0, 0, 0.93), Chest = P(0, -0.02, 1.24),
            Neck = P(0, -0.03, 1.45), Head = P(0, -0.05, 1.60),
            ShoulderL = P(0.19, -0.01, 1.39), ElbowL = P(0.21, 0.13, 1.13), HandL = P(0.22, 0.21, 0.90),
            ShoulderR = P(-0.19, -0.01, 1.39), ElbowR = P(-0.21, -0.12, 1.14), HandR = P(-0.21, -0.25, 0.93),
            HipL = P(0.09, 0, 0.90), KneeL = P(0.10, -0.17, 0.51), AnkleL = P(0.10, -0.27, 0.10), ToeL = P(0.10, -0.41, 0.08),
            HipR = P(-0.09, 0, 0.90), KneeR = P(-0.10, 0.09, 0.49), AnkleR = P(-0.10, 0.30, 0.13), ToeR = P(-0.10, 0.19, 0.02),
        };
        // The mirror puts the right leg forward, so two walkers built from both variants are out
        // of step.
        return mirror ? Mirror(p) : p;
    }

    private static Pose Running() => new()
    {
        Pelvis = P(0, 0, 0.98), Chest = P(0, -0.08, 1.27),
        Neck = P(0, -0.13, 1.46), Head = P(0, -0.17, 1.60),
        ShoulderL = P(0.19, -0.10, 1.41), ElbowL = P(0.21, 0.10, 1.25), HandL = P(0.18, 0.07, 1.05),
        ShoulderR = P(-0.19, -0.10, 1.41), ElbowR = P(-0.21, -0.25, 1.22), HandR = P(-0.17, -0.40, 1.38),
        HipL = P(0.09, 0, 0.95), KneeL = P(0.10, -0.33, 0.70), AnkleL = P(0.10, -0.30, 0.30), ToeL = P(0.10, -0.43, 0.25),
        HipR = P(-0.09, 0, 0.95), KneeR = P(-0.10, 0.14, 0.55), AnkleR = P(-0.10, 0.46, 0.38), ToeR = P(-0.10, 0.50, 0.25),
    };

    private static Pose Pointing()
    {
        // Standing returns a new Pose on every call, so changing its arm here does not affect
        // other figures.
        var p = Standing();
        p.ElbowR = P(-0.24, -0.20, 1.36);
        p.HandR = P(-0.27, -0.46, 1.44);
        return p;
    }

    private static Pose Phone()
    {
        var p = Standing();
        p.ElbowR = P(-0.24, -0.05, 1.20);
        p.HandR = P(-0.13, -0.06, 1.55);
        // The head shifts slightly toward the raised right hand.
        p.Head = P(-0.02, -0.01, 1.62);
        return p;
    }

    private static Pose Sitting() => new()
    {
        Pelvis = P(0, 0.05, 0.53), Chest = P(0, 0.07, 0.84),
        Neck = P(0, 0.06, 1.05), Head = P(0, 0.04, 1.20),
        ShoulderL = P(0.19, 0.07, 0.99), ElbowL = P(0.22, -0.05, 0.75), HandL = P(0.16, -0.27, 0.58),
        ShoulderR = P(-0.19, 0.07, 0.99), ElbowR = P(-0.22, -0.05, 0.75), HandR = P(-0.16, -0.27, 0.58),
        HipL = P(0.10, 0.05, 0.50), KneeL = P(0.11, -0.38, 0.50), AnkleL = P(0.11, -0.40, 0.08), ToeL = P(0.11, -0.53, 0.03),
        HipR = P(-0.10, 0.05, 0.50), KneeR = P(-0.11, -0.38, 0.50), AnkleR = P(-0.11, -0.40, 0.08), ToeR = P(-0.11, -0.53, 0.03),
    };

    private static Pose Mirror(Pose p)
    {
        // Mirroring negates X and also swaps the left and right joints. This keeps each L joint on
        // +X, which AddBody's width scaling and limb pairing rely on.
        Point3d M(Point3d q) => new(-q.X, q.Y, q.Z);
        return new Pose
        {
            Pelvis = M(p.Pelvis), Chest = M(p.Chest), Neck = M(p.Neck), Head = M(p.Head),
            ShoulderL = M(p.ShoulderR), ElbowL = M(p.ElbowR), HandL = M(p.HandR),
            ShoulderR = M(p.ShoulderL), ElbowR = M(p.ElbowL), HandR = M(p.HandL),
            HipL = M(p.HipR), KneeL = M(p.KneeR), AnkleL = M(p.AnkleR), ToeL = M(p.ToeR),
            HipR = M(p.HipL), KneeR = M(p.KneeL), AnkleR = M(p.AnkleL), ToeR = M(p.ToeL),
        };
    }

    private static Mesh One(Pose pose, Body body)
    {
        // Each single figure gets its own kit. Group builders instead share one kit so the result
        // is one combined mesh.
        var kit = new MeshKit();
        AddBody(kit, pose, body, Transform.Identity);
        return kit.Finish();
    }

    /// <summary>Builds a (transformable) figure into the shared kit: joints are
    /// width-scaled, height-scaled and then transformed into place. Each limb widens
    /// toward the hip and narrows into the feet, and the torso is an elliptical taper
    /// from waist to shoulders with a defined neck — anatomy, not stacked discs.</summary>
    private static void AddBody(MeshKit kit, Pose pose, Body body, Transform xf)
    {
        // Only X is widened here. T then scales all three axes by s, so a build's width factor and
        // its height act independently.
        Point3d W(Point3d p, double k) => new(p.X * k, p.Y, p.Z);
        Point3d Mid(Point3d a, Point3d b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);

        // s is the body height over the 1.75 m reference pose, so every joint and radius scales
        // with it. For example, Man gives 1.78 / 1.75 ≈ 1.017 and Child gives 1.15 / 1.75 ≈ 0.657.
        double s = body.Height / 1.75; // height-scale defined for a 1.75 m adult
        Point3d T(Point3d q) { var t = new Point3d(q.X * s, q.Y * s, q.Z * s); t.Transform(xf); return t; }

        // Arm joints widen by Shoulders and leg joints by Hips. Centre-line joints (pelvis, chest,
        // neck, head) sit on X = 0 in every pose, so they are not width-scaled.
        Point3d shL = T(W(pose.ShoulderL, body.Shoulders)), shR = T(W(pose.ShoulderR, body.Shoulders));
        Point3d elL = T(W(pose.ElbowL, body.Shoulders)), elR = T(W(pose.ElbowR, body.Shoulders));
        Point3d haL = T(W(pose.HandL, body.Shoulders)), haR = T(W(pose.HandR, body.Shoulders));
        Point3d hiL = T(W(pose.HipL, body.Hips)), hiR = T(W(pose.HipR, body.Hips));
        Point3d knL = T(W(pose.KneeL, body.Hips)), knR = T(W(pose.KneeR, body.Hips));
        Point3d anL = T(W(pose.AnkleL, body.Hips)), anR = T(W(pose.AnkleR, body.Hips));
        Point3d toL = T(W(pose.ToeL, body.Hips)), toR = T(W(pose.ToeR, body.Hips));
        Point3d pelvis = T(pose.Pelvis), chest = T(pose.Chest);
        Point3d neck = T(pose.Neck), head = T(pose.Head);

        // Realistic limb tapers (heavier at the hip, fine at the wrist/ankle).
        double thigh = s * (body == Body.Child ? 1.12 : 1) * (body.Female ? 0.92 : 1);
        kit.Capsule(shL, elL, 0.050 * thigh, 0.042 * thigh);
        kit.Capsule(elL, haL, 0.040 * thigh, 0.030 * thigh);
        kit.Capsule(shR, elR, 0.050 * thigh, 0.042 * thigh);
        kit.Capsule(elR, haR, 0.040 * thigh, 0.030 * thigh);
        kit.Capsule(hiL, knL, 0.078 * thigh, 0.054 * thigh);
        kit.Capsule(knL, anL, 0.053 * thigh, 0.038 * thigh);
        kit.Capsule(hiR, knR, 0.078 * thigh, 0.054 * thigh);
        kit.Capsule(knR, anR, 0.053 * thigh, 0.038 * thigh);
        kit.Capsule(anL, toL, 0.040 * thigh, 0.035 * thigh);
        kit.Capsule(anR, toR, 0.040 * thigh, 0.035 * thigh);
        kit.Capsule(neck, Lerp(neck, head, 0.4), 0.048 * thigh, 0.045 * thigh);

        // The shoulder line fixes the figure's side axis. Every torso and skirt ring is oriented
        // from it, so it follows the pose's lean and any placement rotation.
        Vector3d sideX = shL - shR; sideX.Unitize();
        Point3d mid = Mid(shL, shR);
        Point3d hipMid = Mid(hiL, hiR);

        // Loft a smooth, anatomical surface: pelvis up through a narrow waist to a wider
        // chest (female: a clear hip-to-waist taper) and a neck close to the shoulder line
        // so the shoulders stay within it instead of overhanging a spheroid head.
        var rings = new System.Collections.Generic.List<MeshKit.Ring>();
        void Ring(Point3d o, Vector3d dir, double halfW, double halfD)
        {
            dir.Unitize();
            // Depth is taken perpendicular to both the ring axis and the side axis, and right is
            // then re-derived from them. This keeps each ring's frame orthogonal even when dir is
            // not perpendicular to sideX.
            var depth = Vector3d.CrossProduct(dir, sideX); depth.Unitize();
            var right = Vector3d.CrossProduct(depth, dir); right.Unitize();
            rings.Add(new MeshKit.Ring(o, right, depth, halfW, halfD));
        }
        Vector3d vert = chest - pelvis;
        Vector3d across = neck - chest;
        double shW = s * body.Shoulders, hpW = s * body.Hips;

        // The base of the torso is pushed below the hip midpoint, away from the chest, so the
        // crotch cap ends up between the tops of the thighs.
        Point3d onPelvis = hipMid + (pelvis - chest) * 0.18; // past the hips, down & together
        // A ring with zero half-widths collapses to a point. The first and last rings therefore
        // close the loft at both ends.
        Ring(onPelvis + (pelvis - chest) * 0.12, vert, 0, 0);                       // cap over the crotch
        Ring(onPelvis, vert, 0.13 * hpW, 0.090 * s);                                // pelvis / glutes
        Ring(Lerp(hipMid, pelvis, 0.5), vert, 0.170 * hpW, 0.115 * s);              // high hips
        Ring(Lerp(pelvis, chest, 0.45), vert, (body.Female ? 0.125 : 0.145) * shW, 0.100 * s); // waist
        // Orienting this ring along across + vert tilts it halfway between the spine and the neck
        // direction. This turns the loft from the trunk toward the shoulders.
        Ring(chest, across + vert, 0.175 * shW, (body.Female ? 0.120 : 0.115) * s);  // chest / shoulders
        Ring(Lerp(chest, mid, 0.75), across, 0.19 * shW, 0.100 * s);                // shoulder cap
        Ring(Lerp(mid, neck, 0.6), across, 0.12 * shW, 0.070 * s);                  // narrow below the neck
        Ring(Lerp(mid, neck, 0.95), across, 0, 0);                                  // just below the head

        kit.Loft(rings);

        // Head: an oval, slightly forward of the neck, with an optional bun/hair volume.
        double ht = s * body.HeadScale;
        Vector3d headDir = head - neck;
        // A head at the same point as the neck would give a zero direction, so the ellipsoid falls
        // back to straight up.
        if (headDir.Length < 1e-9) headDir = Vector3d.ZAxis;
        kit.Ellipsoid(head, 0.09 * ht, 0.10 * ht, 0.115 * ht, headDir);
        // The bun offset is a fixed +Y, which is behind the head for a figure facing -Y. It is not
        // rotated with the head direction.
        if (body.Female)
            kit.Ellipsoid(head + new Vector3d(0, 0.075 * ht, 0.035 * ht), 0.06 * ht, 0.05 * ht, 0.06 * ht);

        // A skirt: a loft from waist flare down over the hips/upper thigh to a hem that
        // follows the legs (a bell, the hem drops slightly in front), so walking shows it swing.
        if (body.Dress)
        {
            // The skirt rings point from chest toward pelvis, the reverse of the torso's vert.
            // They also all share one axis instead of following the legs.
            Vector3d up = (pelvis - chest); up.Unitize();
            Point3d kneeMid = Mid(knL, knR);
            var rs = new System.Collections.Generic.List<MeshKit.Ring>();
            void RingD(Point3d o, double hw, double hd) { Ring2(rs, o, up, sideX, hw, hd); }
            RingD(Lerp(pelvis, chest, 0.40), 0.130 * shW, 0.095 * s);     // skirt flares off the waist
            RingD(hipMid, 0.19 * hpW, 0.14 * s);                          // over the hips
            RingD(kneeMid + up * 0.04 * s, 0.25 * hpW, 0.19 * s);         // width at the knees
            // This is the same centre as the previous ring but with zero width. It closes the hem
            // flat at knee height instead of leaving the loft open.
            RingD(kneeMid + up * 0.04 * s, 0, 0);                         // closed hem (just above the knee)
            kit.Loft(rs);
        }
    }

    /// <summary>A vertical loft ring: centre, height direction, and the in-plane right
    /// axis. Used to place torso profiles through the person's lean.</summary>
    private static void Ring2(System.Collections.Generic.List<MeshKit.Ring> rings, Point3d c,
                              Vector3d dir, Vector3d side, double halfW, double halfD)
    {
        // This uses the same frame construction as the local Ring in AddBody, but the target list
        // and side axis are passed in.
        var depth = Vector3d.CrossProduct(dir, side); depth.Unitize();
        var right = Vector3d.CrossProduct(depth, dir); right.Unitize();
        rings.Add(new MeshKit.Ring(c, right, depth, halfW, halfD));
    }

    private static Point3d Lerp(Point3d a, Point3d b, double t) => a + (b - a) * t;

    private static Transform Place(double x, double y, double angle)
        => Transform.Translation(x, y, 0) * Transform.Rotation(angle * Math.PI / 180.0, Vector3d.ZAxis, Point3d.Origin);

    /// <summary>Two adults walking side by side.</summary>
    private static Mesh Couple()
    {
        var kit = new MeshKit();
        AddBody(kit, Walking(), Body.Man, Place(-0.30, 0, 0));
        AddBody(kit, Walking(mirror: true), Body.Woman, Place(0.30, 0.05, 0));
        return kit.Finish();
    }

    /// <summary>Parent, child and parent.</summary>
    private static Mesh Family()
    {
        var kit = new MeshKit();
        AddBody(kit, Standing(), Body.Man, Place(-0.55, 0, 0));
        // The child is placed slightly forward, toward -Y, between the parents.
        AddBody(kit, Standing(), Body.Child, Place(0.0, -0.05, 0));
        AddBody(kit, Standing(), Body.Woman, Place(0.52, 0, 0));
        return kit.Finish();
    }

    /// <summary>Three adults in a loose group.</summary>
    private static Mesh Group()
    {
        var kit = new MeshKit();
        // The two front figures face inward at ±60°. The third is turned 180° to face back toward
        // them from the -Y side.
        AddBody(kit, Standing(), Body.Man, Place(-0.60, 0.30, 60));
        AddBody(kit, Phone(), Body.Woman, Place(0.60, 0.30, -60));
        AddBody(kit, Pointing(), Body.Man, Place(0.05, -0.65, 180));
        return kit.Finish();
    }

    /// <summary>A wheelchair: a seated person plus a frame (two large wheels, a seat back,
    /// footrest, push handles) and two guiding push-rim hoops.</summary>
    private static Mesh Wheelchair()
    {
        var kit = new MeshKit();
        var pose = Sitting();
        // These changes lift the knees and feet onto the footrest and bring the hands out to the
        // push rims beside the wheels.
        pose.KneeL = P(0.11, -0.36, 0.52); pose.KneeR = P(-0.11, -0.36, 0.52);
        pose.AnkleL = P(0.11, -0.45, 0.16); pose.AnkleR = P(-0.11, -0.45, 0.16);
        pose.ToeL = P(0.11, -0.57, 0.12); pose.ToeR = P(-0.11, -0.57, 0.12);
        pose.ElbowL = P(0.27, 0.10, 0.72); pose.HandL = P(0.31, 0.02, 0.56);
        pose.ElbowR = P(-0.27, 0.10, 0.72); pose.HandR = P(-0.31, 0.02, 0.56);
        AddBody(kit, pose, Body.Man, Transform.Identity);

        // The frame uses the rider's height scale so that the chair and the rider match.
        double s = Body.Man.Height / 1.75;
        Point3d Q(double x, double y, double z) => new(x * s, y * s, z * s);
        // This is set only after AddBody, so the rider is built with the kit's earlier setting.
        // Only the frame parts added later use 8.
        kit.Segments = 8;

        // Side is the X offset of each wheel. Multiples of it (0.82, 0.75, 0.55) bring the parts
        // inward toward the seat, symmetric for both signs.
        foreach (double side in new[] { -0.31, +0.31 })
        {
            var wheel = Q(side, 0.10, 0.31);
            kit.Torus(wheel, Vector3d.XAxis, 0.30 * s, 0.018 * s, 24);                       // rear rim
            // Multiplying side by 1.05 puts the guide ring just outboard of the rim, on the side
            // away from the seat.
            kit.Torus(Q(side * 1.05, 0.10, 0.31), Vector3d.XAxis, 0.27 * s, 0.008 * s, 24);  // inner guide ring
            kit.Capsule(wheel, Q(side * 0.82, 0.10, 0.31), 0.020 * s, 0.020 * s);            // hub / axle
            kit.Torus(Q(side * 0.75, -0.38, 0.07), Vector3d.XAxis, 0.065 * s, 0.015 * s, 24); // small castor
            // Frame tube up to the seat back handle, along to the footrest, down to the castor.
            kit.Capsule(Q(side * 0.82, 0.22, 0.48), Q(side * 0.82, 0.24, 0.92), 0.013 * s, 0.013 * s);
            kit.Capsule(Q(side * 0.82, 0.24, 0.92), Q(side * 0.82, 0.34, 0.93), 0.016 * s, 0.016 * s); // handle
            kit.Capsule(Q(side * 0.82, 0.22, 0.48), Q(side * 0.82, -0.30, 0.48), 0.013 * s, 0.013 * s);
            kit.Capsule(Q(side * 0.82, -0.30, 0.48), Q(side * 0.75, -0.38, 0.14), 0.013 * s, 0.013 * s);
            kit.Capsule(Q(side * 0.75, -0.38, 0.14), Q(side * 0.55, -0.50, 0.12), 0.012 * s, 0.012 * s); // footrest
        }
        // Seat cross-rails.
        kit.Capsule(Q(-0.26, 0.05, 0.46), Q(0.26, 0.05, 0.46), 0.020 * s, 0.020 * s);
        kit.Capsule(Q(-0.26, -0.20, 0.46), Q(0.26, -0.20, 0.46), 0.020 * s, 0.020 * s);
        return kit.Finish();
    }

    /// <summary>A cyclist: a rider seated forward and leaning, gripping handlebars over a
    /// bicycle (two wheels, frame tubes) — moving figures make it feel like city life.</summary>
    private static Mesh Cyclist()
    {
        // The cyclist's knees, ankles and toes differ per side so the two legs show opposite pedal
        // positions.
        var kit = new MeshKit();
        // Forward-leaning seated torso: shoulders/head ahead of the hips.
        var pose = new Pose
        {
            Pelvis = P(0, 0.20, 0.95), Chest = P(0, 0.03, 1.22), Neck = P(0, -0.10, 1.38), Head = P(0, -0.19, 1.50),
            ShoulderL = P(0.19, -0.06, 1.34), ShoulderR = P(-0.19, -0.06, 1.34),
            ElbowL = P(0.22, -0.23, 1.16), HandL = P(0.22, -0.40, 1.02),
            ElbowR = P(-0.22, -0.23, 1.16), HandR = P(-0.22, -0.40, 1.02),
            HipL = P(0.09, 0.20, 0.93), HipR = P(-0.09, 0.20, 0.93),
            KneeL = P(0.10, -0.08, 0.70), KneeR = P(-0.10, -0.18, 0.93),
            AnkleL = P(0.10, 0.00, 0.30), AnkleR = P(-0.10, -0.13, 0.56),
            ToeL = P(0.10, -0.12, 0.26), ToeR = P(-0.10, -0.25, 0.55),
        };
        AddBody(kit, pose, Body.Man, Transform.Identity);

        // Bike parts use the same height scale as the rider so the saddle and bars meet the hips
        // and hands.
        double s = Body.Man.Height / 1.75;
        Point3d Q(double x, double y, double z) => new(x * s, y * s, z * s);
        kit.Segments = 8;

        const double r = 0.34, tube = 0.018;                     // wheel radius, rim width
        var front = Q(0, -0.55, 0.34);
        var back = Q(0, 0.50, 0.34);
        kit.Torus(front, Vector3d.XAxis, r * s, tube * s, 32);   // front wheel
        kit.Torus(back, Vector3d.XAxis, r * s, tube * s, 32);    // rear wheel
        // Frame: seat tube, down tube and top tube, stays to the rear axle and a fork to the front.
        var bb = Q(0, 0.02, 0.30);        // bottom bracket
        // The seat tube top matches the pose's hip Y of 0.20, which puts the saddle under the
        // pelvis.
        var seatTube = Q(0, 0.20, 0.86);  // top of the seat tube
        var headTube = Q(0, -0.42, 0.86); // top of the head tube
        double frameR = 0.017 * s;
        kit.Capsule(bb, seatTube, frameR, frameR);               // seat tube
        kit.Capsule(bb, headTube, frameR, frameR);               // down tube
        kit.Capsule(Lerp(bb, seatTube, 0.85), headTube, frameR, frameR); // top tube
        kit.Capsule(bb, back, frameR * 0.8, frameR * 0.8);       // chain stay to rear axle
        kit.Capsule(Lerp(bb, seatTube, 0.85), back, frameR * 0.8, frameR * 0.8); // seat stay to rear axle
        kit.Capsule(headTube, front, frameR, frameR);            // fork down to the front axle
        // The stem ends at the handlebar height and depth of the pose's hands (Y -0.40, Z 1.00),
        // so the grips meet them.
        kit.Capsule(headTube, Q(0, -0.40, 1.00), frameR, frameR); // stem up to the handlebar
        // Handlebar crossbar and grips.
        kit.Capsule(Q(-0.22, -0.40, 1.00), Q(0.22, -0.40, 1.00), frameR, frameR);
        // Rider's torso (sitting, forward) is built by AddBody; add a saddle under them.
        kit.Ellipsoid(Q(0, 0.21, 0.9), 0.06 * s, 0.13 * s, 0.025 * s, default);
        // Two thin struts by the feet.
        kit.Capsule(Q(0.10, 0.00, 0.30), Q(0.10, 0.02, 0.15), frameR * 0.7, frameR * 0.7);
        kit.Capsule(Q(-0.10, 0.02, 0.30), Q(-0.10, -0.12, 0.45), frameR * 0.7, frameR * 0.7);
        return kit.Finish();
    }

    // ---------- Catalog ----------

    public static Figure? Find(string id) => Array.Find(All, f => f.Id == id);

    /// <summary>The figurine catalog; each entry builds its mesh on demand.</summary>
    public static readonly Figure[] All = new Figure[]
    {
        new("man-standing",   "Man Standing",     "standing male adult",        () => One(Standing(), Body.Man)),
        new("woman-standing", "Woman Standing",   "standing female adult",      () => One(Standing(), Body.Woman)),
        new("woman-dress",    "Woman in Dress",   "standing female adult dress skirt", () => One(Standing(), Body.Woman with { Dress = true })),
        new("man-walking",    "Man Walking",      "walking male adult pedestrian",  () => One(Walking(), Body.Man)),
        new("woman-walking",  "Woman Walking",    "walking female adult pedestrian", () => One(Walking(mirror: true), Body.Woman)),
        new("man-running",    "Man Running",      "running jogging male adult sport", () => One(Running(), Body.Man)),
        new("man-pointing",   "Man Pointing",     "standing pointing gesture male adult", () => One(Pointing(), Body.Man)),
        new("woman-phone",    "Woman on Phone",   "standing phone female adult",    () => One(Phone(), Body.Woman)),
        new("man-sitting",    "Man Sitting",      "sitting seated male adult",      () => One(Sitting(), Body.Man)),
        new("woman-sitting",  "Woman Sitting",    "sitting seated female adult",    () => One(Sitting(), Body.Woman)),
        new("child-standing", "Child Standing",   "child kid standing",             () => One(Standing(), Body.Child)),
        new("child-walking",  "Child Walking",    "child kid walking",              () => One(Walking(), Body.Child)),
        new("wheelchair",     "Wheelchair User",  "wheelchair accessible sitting adult", Wheelchair),
        new("cyclist",        "Cyclist",          "bicycle bike cyclist rider",     Cyclist),
        new("couple",         "Couple",           "couple pair two people walking group", Couple),
        new("family",         "Family",           "family parents child group",     Family),
        new("group-talking",  "Group Talking",    "group three people talking standing", Group),
    };

    /// <summary>
    /// Build is called on every request, so each call creates a new mesh. Ids are expected to be
    /// unique because Find returns only the first match.
    /// </summary>
    public record Figure(string Id, string Name, string Tags, Func<Mesh> Build);
}
