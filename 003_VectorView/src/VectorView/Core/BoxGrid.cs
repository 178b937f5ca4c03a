/*
 * BoxGrid spreads the boxes over an n×n grid that spans their combined extent, with each box index
 * listed in every cell its extent touches. Query walks the cells under the query box and tests
 * each listed box against it. A stamp array shared by all queries makes sure each box is tested
 * only once per query.
 */
namespace VectorView.Core
{
    /// <summary>Uniform grid over 2-D boxes: finds the boxes that overlap a query box without testing all pairs.</summary>
    internal sealed class BoxGrid
    {
        private readonly IReadOnlyList<(double x0, double y0, double x1, double y1)> _boxes;
        private readonly List<int>[] _cells;
        private readonly double _x0, _y0, _w, _h;
        private readonly int _n;
        private readonly int[] _seen;
        private int _stamp;

        public BoxGrid(IReadOnlyList<(double x0, double y0, double x1, double y1)> boxes)
        {
            _boxes = boxes;
            _seen = new int[boxes.Count];
            // The grid side is the ceiling of the square root of the count, so 10 boxes give n = 4
            // and 16 cells. With no boxes it is 1.
            _n = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(boxes.Count)));
            if (boxes.Count > 0)
            {
                _x0 = boxes.Min(b => b.x0); _y0 = boxes.Min(b => b.y0);
                _w = (boxes.Max(b => b.x1) - _x0) / _n; _h = (boxes.Max(b => b.y1) - _y0) / _n;
            }
            // The floor keeps the cell size positive when the count is zero or the boxes have no
            // width or height, so Col never divides by zero.
            _w = Math.Max(_w, 1e-9); _h = Math.Max(_h, 1e-9);
            _cells = new List<int>[_n * _n];
            for (int i = 0; i < boxes.Count; i++)
                foreach (int c in Cells(boxes[i])) (_cells[c] ??= new List<int>()).Add(i);
        }

        private IEnumerable<int> Cells((double x0, double y0, double x1, double y1) b)
        {
            int i0 = Col(b.x0 - _x0, _w), i1 = Col(b.x1 - _x0, _w), j0 = Col(b.y0 - _y0, _h), j1 = Col(b.y1 - _y0, _h);
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++) yield return j * _n + i;
        }

        /// <summary>
        /// Values outside the extent are clamped into the border cells, so query boxes reaching
        /// past the grid still find boxes at its edge.
        /// </summary>
        private int Col(double v, double size) => (int)Math.Clamp(v / size, 0, _n - 1);

        /// <summary>Indices of the boxes that overlap <paramref name="b"/>.</summary>
        public List<int> Query((double x0, double y0, double x1, double y1) b)
        {
            // A new stamp marks this query, so the seen array needs no clearing between queries.
            _stamp++;
            var hits = new List<int>();
            foreach (int c in Cells(b))
                if (_cells[c] != null)
                    foreach (int i in _cells[c])
                    {
                        if (_seen[i] == _stamp) continue;
                        _seen[i] = _stamp;
                        var o = _boxes[i];
                        // Edges that only touch count as overlap.
                        if (o.x0 <= b.x1 && b.x0 <= o.x1 && o.y0 <= b.y1 && b.y0 <= o.y1) hits.Add(i);
                    }
            return hits;
        }
    }
}
