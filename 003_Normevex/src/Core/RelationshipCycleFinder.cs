using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;

namespace Normevex.Core
{
    /// <summary>
    /// Utilizes a template class that implements the Strong Connected Components Cycle Detection Algorithm.
    /// Finds cycles in the supplied graph of relationships
    /// </summary>
    public class RelationshipCycleFinder : CycleFinder<Guid>
    {
        /// <summary>
        /// Replaced wholesale by each Add call. InCycle enumerates it, so calling InCycle before
        /// any Add throws a NullReferenceException.
        /// </summary>
        private IEnumerable<Vertex<Guid>> relationshipsVertexGraph;
        private List<Relationship> graphRelationships;

        /// <summary>
        /// Create the vertex graph from the supplied relationship
        /// </summary>
        /// <param name="relationships"></param>
        public void AddRelationships(List<Relationship> relationships)
        {
            // Created on first use, so the Add methods work on a new instance without setup.
            if (graphRelationships == null)
            {
                graphRelationships = new List<Relationship>();
            }
            // The stored list accumulates, and the graph below is rebuilt from the full
            // stored list, as AddRelationship does.
            graphRelationships.AddRange(relationships);

            // Parent Devs get multiple children
            relationshipsVertexGraph = GetRelationshipGraph(graphRelationships);
        }

        public void AddRelationship(Relationship relationship)
        {
            if (graphRelationships == null)
            {
                graphRelationships = new List<Relationship>();
            }
            graphRelationships.Add(relationship);
            //Full Graph - Parent Devs get multiple children
            relationshipsVertexGraph = GetRelationshipGraph(graphRelationships);
        }

        public void ClearRelationships()
        {
            graphRelationships.IsNotNull().If
            (
                () =>
                    graphRelationships = null
            );
            relationshipsVertexGraph = new List<Vertex<Guid>>();
        }

        /// <summary>
        /// Builds the graph in two passes: one vertex per distinct non-empty id, then a dependency
        /// from each parent vertex to its child vertex. Guid.Empty marks a missing end, so such a
        /// relationship adds a vertex for the other end but no edge. For example, A→B and B→A give
        /// vertices A and B, each depending on the other.
        /// </summary>
        private IEnumerable<Vertex<Guid>> GetRelationshipGraph(List<Relationship> relationships)
        {
            var graph = new List<Vertex<Guid>>();

            //Create linear graph from supplied Relationships
            Vertex<Guid> parentVertex;
            Vertex<Guid> childVertex;
            foreach (var relationship in new List<Relationship>(relationships))
            {
                if (relationship.ParentId != Guid.Empty)
                {
                    // if not yet in graph, add the vertex for the parent dev
                    if (graph.Find(v => v.Value.Equals(relationship.ParentId)) == null)
                    {
                        parentVertex = new Vertex<Guid>(relationship.ParentId);
                        graph.Add(parentVertex);
                    }
                }
                if (relationship.ChildId != Guid.Empty)
                {
                    // if not yet in graph, add the vertex for the child dev
                    if (graph.Find(v => v.Value.Equals(relationship.ChildId)) == null)
                    {
                        childVertex = new Vertex<Guid>(relationship.ChildId);
                        graph.Add(childVertex);
                    }
                }
            }

            // Making the linear graph a score of verticies, each with a set of dependencies
            foreach (var relationship in new List<Relationship>(relationships))
            {
                foreach (var node in graph)
                {
                    var value = node.Value;
                    if (value.Equals(relationship.ParentId))
                    {
                        // See if there is a matching child dev vertex in the graph
                        // i.e. create the dependency node
                        foreach (var childNode in graph)
                        {
                            if (childNode.Value.Equals(relationship.ChildId))
                            {
                                node.Dependencies.Add(childNode);
                            }
                        }
                    }
                }
            }

            return graph;
        }

        /// <summary>
        /// Returns true only if value appears in one of the cycles found. An id with no vertex
        /// returns false.
        /// </summary>
        public bool InCycle(Guid value)
        {
            // need to clone so the cycle detector doesn't destroy the relationship graph
            var clonedGraph = CloneGraph(relationshipsVertexGraph);

            // Cycle detection
            var detectedCycles = DetectCycle(clonedGraph);

            foreach (var cycle in detectedCycles.Cycles())
            {
                var list = cycle.ToList();
                if(list.Any(v=>v.Value.Equals(value)))
                { 
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each vertex is copied with CloneNet, so the detector works on copies and not on the
        /// stored graph.
        /// </summary>
        private IEnumerable<Vertex<Guid>> CloneGraph(IEnumerable<Vertex<Guid>> graph)
        {
            var clonedGraph = new List<Vertex<Guid>>();

            foreach (var vertex in relationshipsVertexGraph)
            {
                clonedGraph.Add( vertex.CloneNet() );
            }

            return clonedGraph;
        }
    }
}
