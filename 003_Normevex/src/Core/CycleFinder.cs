using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.Core
{
    /// <summary>
    /// A graph node: a value and the vertices it depends on. Index and LowLink are the
    /// bookkeeping of the cycle search, so a graph is searched once (callers search copies).
    /// </summary>
    [Serializable]
    public class Vertex<T>
    {
        public Vertex(T value)
        {
            Value = value;
            Dependencies = new List<Vertex<T>>();
            Index = -1;
        }

        public T Value { get; set; }

        public List<Vertex<T>> Dependencies { get; set; }

        public int Index { get; set; }

        public int LowLink { get; set; }
    }

    /// <summary>
    /// The strongly connected components of a graph; those with more than one vertex, or one
    /// vertex that depends on itself, are its cycles.
    /// </summary>
    public class StronglyConnectedComponents<T> : List<List<Vertex<T>>>
    {
        public IEnumerable<IEnumerable<Vertex<T>>> Cycles()
        {
            return this.Where(c => c.Count > 1 || c[0].Dependencies.Contains(c[0]));
        }
    }

    /// <summary>
    /// Finds cycles with Tarjan's strongly connected components search.
    /// </summary>
    public class CycleFinder<T>
    {
        public StronglyConnectedComponents<T> DetectCycle(IEnumerable<Vertex<T>> graph)
        {
            var components = new StronglyConnectedComponents<T>();
            var stack = new Stack<Vertex<T>>();
            var index = 0;

            foreach (var vertex in graph)
            {
                if (vertex.Index < 0)
                {
                    Connect(vertex, stack, components, ref index);
                }
            }

            return components;
        }

        static void Connect(Vertex<T> vertex, Stack<Vertex<T>> stack, StronglyConnectedComponents<T> components, ref int index)
        {
            vertex.Index = index;
            vertex.LowLink = index;
            index++;
            stack.Push(vertex);

            foreach (var dependency in vertex.Dependencies)
            {
                if (dependency.Index < 0)
                {
                    Connect(dependency, stack, components, ref index);
                    vertex.LowLink = Math.Min(vertex.LowLink, dependency.LowLink);
                }
                else if (stack.Contains(dependency))
                {
                    vertex.LowLink = Math.Min(vertex.LowLink, dependency.Index);
                }
            }

            if (vertex.LowLink == vertex.Index)
            {
                var component = new List<Vertex<T>>();
                Vertex<T> member;
                do
                {
                    member = stack.Pop();
                    component.Add(member);
                }
                while (member != vertex);
                components.Add(component);
            }
        }
    }
}
