/*
 * Holds a segment between two Vertex ends; MiniMap draws these as cell outline lines.
 */
namespace Vallara.DecalPlugins.MiniMap {
    class Edge {
        internal Vertex Start, End;

        internal Edge(Vertex start, Vertex end) {
            Start = start;
            End = end;
        }
    }
}
