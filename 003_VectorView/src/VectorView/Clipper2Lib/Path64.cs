/*
 * Gives the integer point lists a text form. Path64 and Paths64 are plain List subclasses whose
 * constructors only pass a capacity or a source sequence on to List. Path64.ToString joins its
 * points with commas, and Paths64.ToString puts each path on its own line.
 */
using VectorView.Clipper2Lib;
using System.Collections.Generic;

namespace VectorView.Clipper2Lib
{
    public class Path64 : List<Point64>
    {
        public Path64() : base() { }
        public Path64(int capacity = 0) : base(capacity) { }
        public Path64(IEnumerable<Point64> path) : base(path) { }

        public override string ToString()
        {
            string result = "";
            foreach (Point64 p in this) result += p.ToString() + ", ";
            // Cuts the trailing ", ": points a and b build "a, b, ", which becomes "a, b". An
            // empty path keeps the empty string.
            if (result != "") result = result.Remove(result.Length - 2);
            return result;
        }
    }

    public class Paths64 : List<Path64>
    {
        public Paths64() : base() { }
        public Paths64(int capacity = 0) : base(capacity) { }
        public Paths64(IEnumerable<Path64> paths) : base(paths) { }

        public override string ToString()
        {
            string result = "";
            foreach (Path64 p in this) result += p + "\n";
            return result;
        }

    }
}
