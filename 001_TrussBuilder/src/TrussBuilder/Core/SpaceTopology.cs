using System;
using System.Collections.Generic;
using System.Linq;


namespace TrussBuilder.Core
{
    /// <summary>
    /// 3D space truss. The rectangular layer is a (Nx+1)×(Ny+1) node grid at z = 0;
    /// the opposite layer holds either pyramid apexes at the panel centres or a second
    /// grid joined by connecting members and diagonals.
    /// </summary>
    public sealed class SNode
    {
        /// <summary>
        /// Id equals the node's index in Nodes. Trib, fz and res.U are indexed by it.
        /// </summary>
        public int Id;
        public double X, Y, Z;
        public bool Top;
        public bool Support;
        public bool FixX, FixY;
    }

    public sealed class SMember
    {
        /// <summary>
        /// Id equals the member's index in Members. EA and res.N are indexed by it.
        /// </summary>
        public int Id;
        public int A, B;
        public MemberGroup Group;  // layers = Top/Bottom, diagonals = Diagonal, connecting members = Vertical
        public double Length;
    }

    public sealed class SpaceTopology
    {
        public List<SNode> Nodes = new List<SNode>();
        public List<SMember> Members = new List<SMember>();
        public double Lx, Ly, Depth;
        public int Nx, Ny;
        /// <summary>Roof load area A_j per node [m²] (top nodes only).</summary>
        public double[] Trib;

        public IEnumerable<SMember> MembersAt(int n) => Members.Where(m => m.A == n || m.B == n);
    }

    public static class SpaceBuilder
    {
        /// <summary>Recommended depth: larger span / 15 for corner supports, smaller span / 20 for edge supports.</summary>
        public static double RecommendedDepth(double lx, double ly, SpaceSupport sup)
            => (sup == SpaceSupport.Corners ? Math.Max(lx, ly) : Math.Min(lx, ly)) / (sup == SpaceSupport.Corners ? 15.0 : 20.0);

        public static SpaceTopology Build(TrussSettings s, double lx, double ly)
        {
            // Clamping gives at least one panel and a non-zero depth, so no member has zero
            // length.
            int nx = Math.Max(1, s.ModulesX), ny = Math.Max(1, s.ModulesY);
            double d = Math.Max(0.01, s.Depth);
            double sx = lx / nx, sy = ly / ny;
            // If the rectangular layer is on top, the opposite layer lies at −d below it.
            double zOpp = s.RectIsTop ? -d : d;      // the opposite layer
            var t = new SpaceTopology { Lx = lx, Ly = ly, Depth = d, Nx = nx, Ny = ny };
            var keys = new HashSet<long>();

            Func<double, double, double, bool, int> node = (x, y, z, top) =>
            {
                t.Nodes.Add(new SNode { Id = t.Nodes.Count, X = x, Y = y, Z = z, Top = top });
                return t.Nodes.Count - 1;
            };
            Action<int, int, MemberGroup> bar = (p, q, g) =>
            {
                // A self-pair is skipped, which also keeps Length from being zero where the solver
                // divides by it.
                if (p == q) return;
                // The key packs the smaller node index into the high 32 bits, so p–q and q–p give
                // the same key and a repeated pair is dropped. For example, 3–7 and 7–3 both map
                // to (3 << 32) | 7.
                long k = ((long)Math.Min(p, q) << 32) | (uint)Math.Max(p, q);
                if (!keys.Add(k)) return;
                var a = t.Nodes[p]; var b = t.Nodes[q];
                double L = Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));
                t.Members.Add(new SMember { Id = t.Members.Count, A = p, B = q, Group = g, Length = L });
            };

            bool refTop = s.RectIsTop;
            var rectG = refTop ? MemberGroup.TopChord : MemberGroup.BottomChord;      // rectangular grid
            var otherG = refTop ? MemberGroup.BottomChord : MemberGroup.TopChord;     // the opposite layer (straight branches)

            // rectangular layer
            var R = new int[nx + 1, ny + 1];
            for (int j = 0; j <= ny; j++) for (int i = 0; i <= nx; i++) R[i, j] = node(i * sx, j * sy, 0, refTop);
            for (int j = 0; j <= ny; j++) for (int i = 0; i < nx; i++) bar(R[i, j], R[i + 1, j], rectG);
            for (int i = 0; i <= nx; i++) for (int j = 0; j < ny; j++) bar(R[i, j], R[i, j + 1], rectG);

            if (s.SpaceType == SpaceType.Offset)
            {
                // opposite nodes in the middle of each panel (the pyramid apex)
                var W = new int[nx, ny];
                for (int j = 0; j < ny; j++) for (int i = 0; i < nx; i++)
                    W[i, j] = node((i + 0.5) * sx, (j + 0.5) * sy, zOpp, !refTop);
                // When nx = 1 there is no straight branch in x, and only the diagonals hold the
                // apex.
                for (int j = 0; j < ny; j++) for (int i = 0; i + 1 < nx; i++) bar(W[i, j], W[i + 1, j], otherG);   // straight branch
                for (int i = 0; i < nx; i++) for (int j = 0; j + 1 < ny; j++) bar(W[i, j], W[i, j + 1], otherG);   // straight branch
                for (int j = 0; j < ny; j++) for (int i = 0; i < nx; i++)
                {
                    bar(W[i, j], R[i, j], MemberGroup.Diagonal);
                    bar(W[i, j], R[i + 1, j], MemberGroup.Diagonal);
                    bar(W[i, j], R[i, j + 1], MemberGroup.Diagonal);
                    bar(W[i, j], R[i + 1, j + 1], MemberGroup.Diagonal);
                }
            }
            else
            {
                // opposite grid
                var O = new int[nx + 1, ny + 1];
                for (int j = 0; j <= ny; j++) for (int i = 0; i <= nx; i++) O[i, j] = node(i * sx, j * sy, zOpp, !refTop);
                for (int j = 0; j <= ny; j++) for (int i = 0; i < nx; i++) bar(O[i, j], O[i + 1, j], otherG);      // straight branch
                for (int i = 0; i <= nx; i++) for (int j = 0; j < ny; j++) bar(O[i, j], O[i, j + 1], otherG);      // straight branch
                for (int j = 0; j <= ny; j++) for (int i = 0; i <= nx; i++) bar(R[i, j], O[i, j], MemberGroup.Vertical); // connection to the rectangular layer
                // diagonals between the layers, mirrored about the middle of the span
                Func<int, int, int> P = (i, j) => refTop ? R[i, j] : O[i, j];       // node of the top layer
                Func<int, int, int> Q = (i, j) => refTop ? O[i, j] : R[i, j];       // node of the bottom layer
                for (int j = 0; j <= ny; j++) for (int i = 0; i < nx; i++)
                {
                    // Diagonals run from the top node of column i to the bottom node of column i +
                    // 1 up to mid-span, then reverse. With nx = 4, panels 0 and 1 take the first
                    // form and panels 2 and 3 the second. With nx = 3, the middle panel 1 still
                    // takes the first form.
                    if (2 * i + 1 <= nx) bar(P(i, j), Q(i + 1, j), MemberGroup.Diagonal);
                    else bar(Q(i, j), P(i + 1, j), MemberGroup.Diagonal);
                }
                for (int i = 0; i <= nx; i++) for (int j = 0; j < ny; j++)
                {
                    if (2 * j + 1 <= ny) bar(P(i, j), Q(i, j + 1), MemberGroup.Diagonal);
                    else bar(Q(i, j), P(i, j + 1), MemberGroup.Diagonal);
                }
                // in-plane diagonals of the rectangular layer in the border panels
                for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++)
                    if (i == 0 || j == 0 || i == nx - 1 || j == ny - 1)
                        bar(R[i, j], R[i + 1, j + 1], MemberGroup.Diagonal);
            }

            // supports (the four corners, or all border nodes)
            for (int j = 0; j <= ny; j++)
                for (int i = 0; i <= nx; i++)
                {
                    bool atBorder = i == 0 || j == 0 || i == nx || j == ny;
                    bool atCorner = (i == 0 || i == nx) && (j == 0 || j == ny);
                    bool isSup = s.SpaceSupport == SpaceSupport.Corners ? atCorner : atBorder;
                    if (isSup) t.Nodes[R[i, j]].Support = true;
                }
            // in-plane fixity: corner → x+y fixed, (Lx,0) → y, (0,Ly) → x
            t.Nodes[R[0, 0]].FixX = t.Nodes[R[0, 0]].FixY = true;
            t.Nodes[R[nx, 0]].FixY = true;
            t.Nodes[R[0, ny]].FixX = true;

            // roof load area per top node
            t.Trib = new double[t.Nodes.Count];
            var topNodes = t.Nodes.Where(n => n.Top).ToList();
            // Coordinates are rounded so that IndexOf in Span finds each node's own value exactly.
            var xs = topNodes.Select(n => Math.Round(n.X, 9)).Distinct().OrderBy(v => v).ToList();
            var ys = topNodes.Select(n => Math.Round(n.Y, 9)).Distinct().OrderBy(v => v).ToList();
            // Each node covers the span from the midpoint toward its left neighbour to the
            // midpoint toward its right one, and the end nodes reach 0 or L. With xs = {0, 2, 4}
            // and L = 4, the widths are 1, 2 and 1. Offset apexes at {1, 3} give 2 each.
            double Span(List<double> c, double v, double L)
            {
                int k = c.IndexOf(v);
                double lo = k == 0 ? 0 : (c[k - 1] + c[k]) / 2;
                double hi = k == c.Count - 1 ? L : (c[k] + c[k + 1]) / 2;
                return Math.Max(0, hi - lo);
            }
            // The area is width × depth, which holds because the top nodes always form a full x–y
            // grid.
            foreach (var n in topNodes)
                t.Trib[n.Id] = Span(xs, Math.Round(n.X, 9), lx) * Span(ys, Math.Round(n.Y, 9), ly);

            return t;
        }

    }

    public sealed class SolveResult3D
    {
        public bool Ok;
        public string Error;
        public double[] N;          // per member, tension +
        public double[] U;          // node displacement, 3 DOF/node
    }

    /// <summary>
    /// 3D direct stiffness method for the space truss (DOF: 3/node = x,y,z).
    /// Supports are applied with a penalty stiffness; solved with a banded Cholesky
    /// factorisation (nodes are ordered by y, then x, to keep the band narrow).
    /// </summary>
    public static class Solver3D
    {
        /// <summary>
        /// The solver applies vertical loads only. It returns Ok = false with an Error message for
        /// an empty or unstable model.
        /// </summary>
        public static SolveResult3D Solve(SpaceTopology t, double[] EA, double[] fz)
        {
            int nn = t.Nodes.Count, nd = 3 * nn;
            var res = new SolveResult3D { N = new double[t.Members.Count], U = new double[nd] };

            // node order: by y, then x, then z
            // The resulting member forces are independent of the numbering.
            var node = t.Nodes.OrderBy(p => Math.Round(p.Y, 6)).ThenBy(p => Math.Round(p.X, 6))
                             .ThenBy(p => p.Z).Select(p => p.Id).ToArray();
            var seq = new int[nn];
            for (int k = 0; k < nn; k++) seq[node[k]] = k;

            int w = 0;
            foreach (var m in t.Members) w = Math.Max(w, Math.Abs(seq[m.A] - seq[m.B]));
            // Two nodes w apart in the order can couple DOF 3·seqA and 3·seqB + 2, so the band
            // must reach 3w + 2.
            int bw = 3 * w + 2;                                  // DOF bandwidth
            var K = new double[nd][];
            // Only the upper triangle is stored. Row r holds columns r..r + bw, and K[r][0] is the
            // diagonal.
            for (int i = 0; i < nd; i++) K[i] = new double[bw + 1];   // K[r][i - r] ↔ K[i][r]
            var F = new double[nd];

            // The matrix is symmetric, so any lower-triangle entry is swapped into the upper
            // triangle before it is added.
            Action<int, int, double> Add = (r, c, v) => { if (c < r) { (r, c) = (c, r); } K[r][c - r] += v; };

            foreach (var m in t.Members)
            {
                var na = t.Nodes[m.A]; var nb = t.Nodes[m.B];
                double dx = nb.X - na.X, dy = nb.Y - na.Y, dz = nb.Z - na.Z, L = m.Length;
                double[] cs = { dx / L, dy / L, dz / L };
                double k = EA[m.Id] / L;
                int da = 3 * seq[m.A], db = 3 * seq[m.B];
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        double v = k * cs[i] * cs[j];
                        // Within a node's own 3×3 block only i ≤ j is added, because the i > j
                        // entry is the same stored cell and would be counted twice.
                        if (da + i <= da + j) Add(da + i, da + j, v);
                        if (db + i <= db + j) Add(db + i, db + j, v);
                        // The two nodes differ, so all nine cross pairs are distinct cells and
                        // each one is added once.
                        Add(da + i, db + j, -v);
                    }
                }
            }

            double diag = 0;
            for (int i = 0; i < nd; i++) diag = Math.Max(diag, K[i][0]);
            // No positive diagonal means there are no members or no stiffness at all, so there is
            // nothing to factor.
            if (diag <= 0) { res.Error = "empty"; return res; }
            // The penalty is scaled to the largest diagonal so that held DOFs come out near zero
            // whatever the units.
            double pen = diag * 1e8;
            foreach (var p in t.Nodes)
            {
                int d = 3 * seq[p.Id];
                F[d + 2] += fz[p.Id];
                // Support restrains only z. Horizontal restraint comes only from FixX and FixY.
                if (p.Support) K[d + 2][0] += pen;
                if (p.FixX) K[d + 0][0] += pen;
                if (p.FixY) K[d + 1][0] += pen;
            }

            // Cholesky factorisation K = L·Lᵀ (K[r][j] ↔ L[r][j + r], j = 0..bw)
            double eps = 1e-9 * diag;
            for (int i = 0; i < nd; i++)
            {
                int jmax = Math.Min(nd - 1, i + bw);         // the end of row i (upper triangle)
                double dia = K[i][0];
                int jlo = Math.Max(0, i - bw);
                for (int r = jlo; r < i; r++)
                {
                    double l = K[r][i - r];
                    dia -= l * l;
                }
                if (dia <= eps) { res.Error = Loc.T(
                        "The space frame is unstable (mechanism) – check the supports / layout.",
                        "Das Raumfachwerk ist kinematisch (instabil) – Auflager / Typ prüfen."); return res; }
                dia = Math.Sqrt(dia);
                K[i][0] = dia;
                for (int j = i + 1; j <= jmax; j++)
                {
                    double s = K[i][j - i];
                    // Entries of column j above row j − bw lie outside the band and are zero, so
                    // they are skipped.
                    for (int r = Math.Max(jlo, j - bw); r < i; r++) s -= K[r][i - r] * K[r][j - r];
                    K[i][j - i] = s / dia;
                }
            }

            var y = new double[nd];
            for (int i = 0; i < nd; i++)
            {
                double s = F[i];
                for (int r = Math.Max(0, i - bw); r < i; r++) s -= K[r][i - r] * y[r];
                y[i] = s / K[i][0];
            }
            var u = new double[nd];
            for (int i = nd - 1; i >= 0; i--)
            {
                double s = y[i];
                for (int j = i + 1; j <= Math.Min(nd - 1, i + bw); j++) s -= K[i][j - i] * u[j];
                u[i] = s / K[i][0];
            }
            // seq maps from the band ordering back to node Id, so res.U is indexed by Id like the
            // members.
            for (int p = 0; p < nn; p++)
                for (int k = 0; k < 3; k++) res.U[3 * p + k] = u[3 * seq[p] + k];

            foreach (var m in t.Members)
            {
                var na = t.Nodes[m.A]; var nb = t.Nodes[m.B];
                double L = m.Length;
                // Elongation is the relative displacement projected onto the member axis. A
                // positive value gives tension.
                double ex = ((nb.X - na.X) * (res.U[3 * m.B] - res.U[3 * m.A])
                           + (nb.Y - na.Y) * (res.U[3 * m.B + 1] - res.U[3 * m.A + 1])
                           + (nb.Z - na.Z) * (res.U[3 * m.B + 2] - res.U[3 * m.A + 2])) / L;
                res.N[m.Id] = EA[m.Id] / L * ex;
            }

            res.Ok = true;
            return res;
        }
    }
}
