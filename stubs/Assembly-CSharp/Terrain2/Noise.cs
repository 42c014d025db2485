// Stand-in for the game's terrain noise: Simplex (3D simplex noise summed over octaves, from a
// seeded 512-entry permutation table), the height mods that own one, and PQSLandControl with its
// land classes, as the PQS noise preparation (043) reaches them.
using System;
using UnityEngine;

public partial class Simplex
{
    private int[] perm = new int[512];
    public double octaves, persistence, frequency;

    public Simplex(int seed, double octaves, double persistence, double frequency)
    {
        this.octaves = octaves;
        this.persistence = persistence;
        this.frequency = frequency;
        var random = new System.Random(seed);
        var p = new int[256];
        for (int i = 0; i < 256; i++) p[i] = i;
        for (int i = 255; i > 0; i--) { int j = random.Next(i + 1); int t = p[i]; p[i] = p[j]; p[j] = t; }
        for (int i = 0; i < 512; i++) perm[i] = p[i & 255];
    }

    /// <summary>Octaves of noise, each at twice the frequency and persistence times the weight.</summary>
    public double noise(double x, double y, double z)
    {
        double total = 0.0, amplitude = 1.0, scale = frequency, range = 0.0;
        for (int i = 0; i < (int)octaves; i++) {
            total += value(x * scale, y * scale, z * scale) * amplitude;
            range += amplitude;
            amplitude *= persistence;
            scale *= 2.0;
        }
        return range > 0.0 ? total / range : 0.0;
    }
    public double noise(Vector3d point) => noise(point.x, point.y, point.z);
    public double noiseNormalized(Vector3d point) => (noise(point) + 1.0) * 0.5;
    public double noiseNormalized(double x, double y, double z) => (noise(x, y, z) + 1.0) * 0.5;

    private static readonly int[][] gradients = {
        new[] { 1, 1, 0 }, new[] { -1, 1, 0 }, new[] { 1, -1, 0 }, new[] { -1, -1, 0 },
        new[] { 1, 0, 1 }, new[] { -1, 0, 1 }, new[] { 1, 0, -1 }, new[] { -1, 0, -1 },
        new[] { 0, 1, 1 }, new[] { 0, -1, 1 }, new[] { 0, 1, -1 }, new[] { 0, -1, -1 } };

    /// <summary>One octave of 3D simplex noise in [-1, 1].</summary>
    public double value(double xin, double yin, double zin)
    {
        const double F3 = 1.0 / 3.0, G3 = 1.0 / 6.0;
        double s = (xin + yin + zin) * F3;
        int i = (int)Math.Floor(xin + s), j = (int)Math.Floor(yin + s), k = (int)Math.Floor(zin + s);
        double t = (i + j + k) * G3;
        double x0 = xin - (i - t), y0 = yin - (j - t), z0 = zin - (k - t);
        int i1, j1, k1, i2, j2, k2;
        if (x0 >= y0) {
            if (y0 >= z0) { i1 = 1; j1 = 0; k1 = 0; i2 = 1; j2 = 1; k2 = 0; }
            else if (x0 >= z0) { i1 = 1; j1 = 0; k1 = 0; i2 = 1; j2 = 0; k2 = 1; }
            else { i1 = 0; j1 = 0; k1 = 1; i2 = 1; j2 = 0; k2 = 1; }
        } else {
            if (y0 < z0) { i1 = 0; j1 = 0; k1 = 1; i2 = 0; j2 = 1; k2 = 1; }
            else if (x0 < z0) { i1 = 0; j1 = 1; k1 = 0; i2 = 0; j2 = 1; k2 = 1; }
            else { i1 = 0; j1 = 1; k1 = 0; i2 = 1; j2 = 1; k2 = 0; }
        }
        double[] xs = { x0, x0 - i1 + G3, x0 - i2 + 2.0 * G3, x0 - 1.0 + 3.0 * G3 };
        double[] ys = { y0, y0 - j1 + G3, y0 - j2 + 2.0 * G3, y0 - 1.0 + 3.0 * G3 };
        double[] zs = { z0, z0 - k1 + G3, z0 - k2 + 2.0 * G3, z0 - 1.0 + 3.0 * G3 };
        int ii = i & 255, jj = j & 255, kk = k & 255;
        int[] gi = {
            perm[ii + perm[jj + perm[kk]]] % 12,
            perm[ii + i1 + perm[jj + j1 + perm[kk + k1]]] % 12,
            perm[ii + i2 + perm[jj + j2 + perm[kk + k2]]] % 12,
            perm[ii + 1 + perm[jj + 1 + perm[kk + 1]]] % 12 };
        double n = 0.0;
        for (int c = 0; c < 4; c++) {
            double t0 = 0.6 - xs[c] * xs[c] - ys[c] * ys[c] - zs[c] * zs[c];
            if (t0 < 0) continue;
            t0 *= t0;
            n += t0 * t0 * (gradients[gi[c]][0] * xs[c] + gradients[gi[c]][1] * ys[c] + gradients[gi[c]][2] * zs[c]);
        }
        return 32.0 * n;
    }
}

public partial class PQS
{
    /// <summary>The sphere's mods, in the order they run on each vertex of a quad build (BuildQuad).</summary>
    public PQSMod[] mods = new PQSMod[0];
}

public partial class PQ
{
    public Matrix4x4 quadMatrix = Matrix4x4.identity;
}

/// <summary>Height mods that add one simplex generator's noise, scaled by deformity.</summary>
public partial class PQSMod_VertexSimplexHeightAbsolute : PQSMod
{
    /// <summary>
    /// These field values give a fixed generator and depth; the game's height mods instead build
    /// their Simplex from their own seed, octave, persistence and frequency fields when set up. The
    /// two mods below do the same.
    /// </summary>
    public Simplex simplex = new Simplex(0, 4, 0.5, 1);
    public double deformity = 100;
    public override void OnVertexBuildHeight(PQS.VertexBuildData data) { data.vertHeight += simplex.noise(data.directionFromCenter) * deformity; }
}

public partial class PQSMod_VertexRidgedAltitudeCurve : PQSMod
{
    public Simplex simplex = new Simplex(1, 4, 0.5, 2);
    public double deformity = 50;
    public override void OnVertexBuildHeight(PQS.VertexBuildData data) { data.vertHeight += (1.0 - Math.Abs(simplex.noise(data.directionFromCenter))) * deformity; }
}

public partial class PQSMod_VertexHeightNoiseVertHeightCurve2 : PQSMod
{
    public Simplex simplex = new Simplex(2, 3, 0.5, 4);
    public double deformity = 25;
    public override void OnVertexBuildHeight(PQS.VertexBuildData data) { data.vertHeight += simplex.noiseNormalized(data.directionFromCenter) * deformity; }
}

public partial class PQSLandControl : PQSMod
{
    public partial class LandClass
    {
        public Simplex noise = new Simplex(3, 2, 0.5, 8);
        public double coverage;
    }

    public LandClass[] landClasses = { new LandClass() };
    public Simplex altitudeSimplex = new Simplex(4, 3, 0.5, 1);

    public override void OnVertexBuildHeight(PQS.VertexBuildData data)
    {
        foreach (LandClass land in landClasses) land.coverage = land.noise.noiseNormalized(data.directionFromCenter);
        data.vertHeight += altitudeSimplex.noise(data.directionFromCenter);
    }

    /// <summary>
    /// This stub only refreshes each land class's coverage here; the game's PQSLandControl also
    /// works out the vertex colour from its land classes.
    /// </summary>
    public override void OnVertexBuild(PQS.VertexBuildData data)
    {
        foreach (LandClass land in landClasses) land.coverage = land.noise.noiseNormalized(data.directionFromCenter);
    }
}

public partial struct Vector3d
{
    public Vector3d normalized {
        get {
            double length = Math.Sqrt(x * x + y * y + z * z);
            return length > 1E-05 ? new Vector3d(x / length, y / length, z / length) : new Vector3d(0, 0, 0);
        }
    }
}
