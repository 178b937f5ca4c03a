using System;
using System.Collections.Generic;


namespace TrussBuilder.Core
{
    /// <summary>
    /// Direct stiffness method for the 2D truss. DOF numbering: 2·node + 0/1 = x/y;
    /// the supported DOFs are eliminated from the system of equations. A is fixed in
    /// x and y, B in y. Tension-only (cable) members: when a member compresses, it is
    /// deactivated and the system is re-solved (a simple active-set method).
    /// </summary>
    public static class Solver2D
    {
        /// <summary>N: member forces, U: node displacements, RAx/RAy/RBy: reactions.</summary>
        public static SolveResult Solve(TrussTopology t, double[] EA, double[] fx, double[] fy, bool[] tensionOnly)
        {
            int nm = t.Members.Count;
            var active = new bool[nm];
            for (int k = 0; k < nm; k++) active[k] = true;

            var res = SolveLinear(t, EA, fx, fy, active);
            if (!res.Ok || tensionOnly == null) return res;

            // iteration until stable: a cable member that compresses is deactivated,
            // one that carries tension later is reactivated
            for (int iter = 0; iter < 60; iter++)
            {
                var clear = new List<int>();
                var reactivate = new List<int>();
                int worst = -1;
                double worstV = 0;
                for (int k = 0; k < nm; k++)
                {
                    if (!tensionOnly[k]) continue;
                    if (active[k] && res.N[k] < -1e-6)
                    {
                        clear.Add(k);
                        if (worst < 0 || res.N[k] < worstV) { worst = k; worstV = res.N[k]; }
                    }
                    else if (!active[k] && Elongation(t, res.U, k) > 1e-9)
                        reactivate.Add(k);
                }
                if (clear.Count == 0 && reactivate.Count == 0) break;

                // first disable all compressed cables; if the system becomes unstable,
                // disable only the most compressed one
                var trial = (bool[])active.Clone();
                foreach (var k in clear) trial[k] = false;
                foreach (var k in reactivate) trial[k] = true;
                var r2 = SolveLinear(t, EA, fx, fy, trial);
                if (!r2.Ok && clear.Count > 1)
                {
                    trial = (bool[])active.Clone();
                    trial[worst] = false;
                    foreach (var k in reactivate) trial[k] = true;
                    r2 = SolveLinear(t, EA, fx, fy, trial);
                }
                if (!r2.Ok)
                {
                    r2.Error = Loc.T(
                        "Tension-only members would have to carry compression - the truss becomes unstable. Choose a section family that can take compression.",
                        "Zugstäbe müssten Druck aufnehmen – das Fachwerk wird instabil. Bitte druckfähige Profile wählen (nicht Rundstab).");
                    return r2;
                }
                active = trial;
                res = r2;
            }
            res.Active = active;
            return res;
        }

        private static double Elongation(TrussTopology t, double[] U, int i)
        {
            var m = t.Members[i];
            var na = t.Nodes[m.A];
            var nb = t.Nodes[m.B];
            double dx = nb.X - na.X, dy = nb.Y - na.Y, L = Math.Sqrt(dx * dx + dy * dy);
            double cx = dx / L, cy = dy / L;
            return (U[2 * m.B] - U[2 * m.A]) * cx + (U[2 * m.B + 1] - U[2 * m.A + 1]) * cy;
        }

        private static SolveResult SolveLinear(TrussTopology t, double[] EA,
            double[] fx, double[] fy, bool[] active)
        {
            int nn = t.Nodes.Count, nd = 2 * nn;
            var res = new SolveResult { N = new double[t.Members.Count], U = new double[nd],
                Active = (bool[])active.Clone() };

            if (t.SupportA < 0 || t.SupportB < 0) { res.Error = "No supports"; return res; }

            // indexing of the free DOFs: A is fixed in x and y, B only in y (B's x DOF stays free)
            bool[] fixDof = new bool[nd];
            fixDof[2 * t.SupportA] = true;     // A: x
            fixDof[2 * t.SupportA + 1] = true; // A: y
            fixDof[2 * t.SupportB + 1] = true; // B: y
            var idx = new int[nd];
            int nf = 0;
            for (int i = 0; i < nd; i++) idx[i] = fixDof[i] ? -1 : nf++;

            var K = new double[nf, nf];
            var p = new double[nf];
            for (int i = 0; i < nn; i++)
            {
                if (idx[2 * i] >= 0) p[idx[2 * i]] += fx[i];
                if (idx[2 * i + 1] >= 0) p[idx[2 * i + 1]] += fy[i];
            }
            foreach (var m in t.Members)
            {
                if (!active[m.Id]) continue;
                var na = t.Nodes[m.A]; var nb = t.Nodes[m.B];
                double dx = nb.X - na.X, dy = nb.Y - na.Y, L = Math.Sqrt(dx * dx + dy * dy);
                double cx = dx / L, cy = dy / L;
                double k = EA[m.Id] / L;
                double[] s = { -cx, -cy, cx, cy };   // direction terms of the stiffness contribution
                int[] gd = { idx[2 * m.A], idx[2 * m.A + 1], idx[2 * m.B], idx[2 * m.B + 1] };
                for (int a = 0; a < 4; a++)
                {
                    if (gd[a] < 0) continue;
                    for (int b = 0; b < 4; b++)
                    {
                        if (gd[b] < 0) continue;
                        K[gd[a], gd[b]] += k * s[a] * s[b];
                    }
                }
            }

            if (!SolveDense(K, p, out var q))
            {
                res.Error = Loc.T(
                    "The truss is unstable (mechanism). Check type / shape / tension-only members.",
                    "Das Fachwerk ist kinematisch (instabil). Typ / Gurtform / Zugstäbe prüfen.");
                return res;
            }

            for (int d = 0; d < nd; d++) res.U[d] = idx[d] >= 0 ? q[idx[d]] : 0.0;

            foreach (var m in t.Members)
            {
                if (!active[m.Id]) { res.N[m.Id] = 0; continue; }
                res.N[m.Id] = EA[m.Id] / m.Length * Elongation(t, res.U, m.Id);
            }

            // Reactions – node equilibrium at the supports (applied load + reaction + member forces = 0)
            res.RAx = -fx[t.SupportA];
            res.RAy = -fy[t.SupportA];
            res.RBy = -fy[t.SupportB];
            foreach (var m in t.Members)
            {
                if (!active[m.Id]) continue;
                var na = t.Nodes[m.A]; var nb = t.Nodes[m.B];
                double cx = (nb.X - na.X) / m.Length, cy = (nb.Y - na.Y) / m.Length;
                double n = res.N[m.Id];
                // the force acts on the node exactly once: either through the A or the B end
                if (m.A == t.SupportA) { res.RAx -= n * cx; res.RAy -= n * cy; }
                if (m.B == t.SupportA) { res.RAx += n * cx; res.RAy += n * cy; }
                if (m.A == t.SupportB) { res.RBy -= n * cy; }
                if (m.B == t.SupportB) { res.RBy += n * cy; }
            }

            res.Ok = true;
            return res;
        }

        /// <summary>Gauss elimination with partial pivoting (n is small).
        /// Returns false if the matrix is singular – the truss is a mechanism.</summary>
        private static bool SolveDense(double[,] A, double[] b, out double[] x)
        {
            int n = b.Length;
            x = new double[n];
            if (n == 0) return true;
            double scale = 0;
            for (int i = 0; i < n; i++) scale = Math.Max(scale, Math.Abs(A[i, i]));
            if (scale <= 0) return false;
            double eps = 1e-10 * scale;
            var bb = (double[])b.Clone();
            for (int k = 0; k < n; k++)
            {
                int piv = k;
                double best = Math.Abs(A[k, k]);
                for (int i = k + 1; i < n; i++)
                {
                    double v = Math.Abs(A[i, k]);
                    if (v > best) { best = v; piv = i; }
                }
                if (best < eps) return false;
                if (piv != k)
                {
                    for (int j = k; j < n; j++)
                    {
                        double tmp = A[k, j]; A[k, j] = A[piv, j]; A[piv, j] = tmp;
                    }
                    (bb[k], bb[piv]) = (bb[piv], bb[k]);
                }
                double invp = 1.0 / A[k, k];
                for (int i = k + 1; i < n; i++)
                {
                    double f = A[i, k] * invp;
                    if (f == 0) continue;
                    for (int j = k; j < n; j++)
                    {
                        A[i, j] -= f * A[k, j];
                    }
                    bb[i] -= f * bb[k];
                }
            }
            for (int i = n - 1; i >= 0; i--)
            {
                double s = bb[i];
                for (int j = i + 1; j < n; j++)
                    s -= A[i, j] * x[j];
                x[i] = s / A[i, i];
            }
            return true;
        }
    }
}
