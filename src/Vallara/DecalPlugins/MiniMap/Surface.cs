/*
 * Holds one polygon of a cell's geometry and classifies it as wall, floor or ceiling from its
 * first three vertices; a ramp is a floor whose vertices differ in height. AddVertex takes the
 * vertices in order: the classification is made when the third arrives and is copied onto later
 * vertices. OnSurface tests whether a point lies on the polygon's outline.
 */
using System;
using System.Collections.Generic;

namespace Vallara.DecalPlugins.MiniMap {
    class Surface {
        internal List<Vertex> Vertices;

        bool _isWall;
        bool _isFloor;
        bool _isCeiling;
        bool _isRamp;

        float _height;

        internal Surface() {
            Vertices = new List<Vertex>();
            _isWall = false; _isFloor = false; _isCeiling = false; _isRamp = false;
        }

        /// <summary>
        /// The first vertex sets the reference height, and any later one more than 0.1 off marks a
        /// slope. At three vertices the normal n is (v1-v0)x(v2-v0). The surface is a wall if it is
        /// vertical, or if the horizontal part of n is at least 1.125 times the vertical (1.265625
        /// is 1.125 squared). Otherwise it is a ceiling when n points down and a floor when it
        /// points up.
        /// </summary>
        internal void AddVertex(Vertex toAdd) {
            Vertices.Add(toAdd);
            if (Vertices.Count == 1) {
                _height = toAdd.Z;
            }
            if (Vertices.Count > 1 && Math.Abs(_height - toAdd.Z) > 0.1) { _isRamp = true; }
            if (Vertices.Count == 3) {
                float n1 = (Vertices[1].Y - Vertices[0].Y) * (Vertices[2].Z - Vertices[0].Z) - (Vertices[2].Y - Vertices[0].Y) * (Vertices[1].Z - Vertices[0].Z);
                float n2 = (Vertices[1].Z - Vertices[0].Z) * (Vertices[2].X - Vertices[0].X) - (Vertices[2].Z - Vertices[0].Z) * (Vertices[1].X - Vertices[0].X);
                float n3 = (Vertices[1].X - Vertices[0].X) * (Vertices[2].Y - Vertices[0].Y) - (Vertices[2].X - Vertices[0].X) * (Vertices[1].Y - Vertices[0].Y);
                _isWall = n3 == 0 || (((n1 * n1) + (n2 * n2)) / (n3 * n3) >= 1.265625);
                if (!_isWall) {
                    if (n3 < 0) { _isCeiling = true; } else { _isFloor = true; }
                }

                for (int i = 0; i < 3; i++) {
                    if (_isFloor) { Vertices[i].IsFloor = true; }
                    if (_isWall) { Vertices[i].IsWall = true; }
                }
            }
            if (Vertices.Count > 3) { toAdd.IsFloor = _isFloor; toAdd.IsWall = _isWall; }
        }

        internal bool IsWall { get { return _isWall; } }
        internal bool IsFloor { get { return _isFloor; } }
        internal bool IsCeiling { get { return _isCeiling; } }
        internal bool IsRamp { get { return _isFloor && _isRamp; } }

        /// <summary>
        /// True for a listed vertex, for a point within 0.01 of a vertex on each axis, or for a
        /// point on the edge from vertex i to the next (wrapping to the first). On an edge, the
        /// cross product of edge D and offset P is near zero, and P points along D no farther than
        /// D. For edge (0,0,0)-(2,0,0), point (1,0,0) passes and (3,0,0) fails.
        /// </summary>
        internal bool OnSurface(Vertex checkThis) {
            if (Vertices.Contains(checkThis)) { return true; }
            for (int i = 0; i < Vertices.Count; i++) {
                float Px = checkThis.X - Vertices[i].X, Py = checkThis.Y - Vertices[i].Y, Pz = checkThis.Z - Vertices[i].Z;
                if (Math.Abs(Px) <= 0.01 && Math.Abs(Py) <= 0.01 && Math.Abs(Pz) <= 0.01) { return true; }  // P is aligned with this vertex.
                float Dx = Vertices[(i + 1) % Vertices.Count].X - Vertices[i].X, Dy = Vertices[(i + 1) % Vertices.Count].Y - Vertices[i].Y, Dz = Vertices[(i + 1) % Vertices.Count].Z - Vertices[i].Z;
                if (Math.Abs((Dy * Pz) - Py * Dz) <= 0.01 && Math.Abs((Dx * Pz) - (Px * Dz)) <= 0.01 && Math.Abs((Dx * Py) - (Px * Dy)) <= 0.01) { // All three are aligned
                    if (!((Dx * Px) < -0.01 || (Dy * Py) < -0.01 || (Dz * Pz) < -0.01) && Math.Abs(Dx) - Math.Abs(Px) > -0.01 && Math.Abs(Dy) - Math.Abs(Py) > -0.01 && Math.Abs(Dz) - Math.Abs(Pz) > -0.01) {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
