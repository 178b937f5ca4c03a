/*
 * Double-precision counterpart of the integer path lists. PathD and PathsD are List subclasses
 * with pass-through constructors and a ToString that takes a precision and hands it to every
 * point, so a whole set of paths prints with one digit count.
 */
using VectorView.Clipper2Lib;
using System.Collections.Generic;

namespace VectorView.Clipper2Lib
{
    public class PathD : List<PointD>
    {
        public PathD() : base() { }
        public PathD(int capacity = 0) : base(capacity) { }
        public PathD(IEnumerable<PointD> path) : base(path) { }

        public string ToString(int precision = 2)
        {
            string result = "";
            foreach (PointD p in this) result += p.ToString(precision) + ", ";
            if (result != "") result = result.Remove(result.Length - 2);
            return result;
        }
    }

    public class PathsD : List<PathD>
    {
        public PathsD() : base() { }
        public PathsD(int capacity = 0) : base(capacity) { }
        public PathsD(IEnumerable<PathD> paths) : base(paths) { }

        public string ToString(int precision = 2)
        {
            string result = "";
            // Every path, the last one included, ends with a newline, and an empty PathsD gives an
            // empty string.
            foreach (PathD p in this) result += p.ToString(precision) + "\n";
            return result;
        }
    }
}
