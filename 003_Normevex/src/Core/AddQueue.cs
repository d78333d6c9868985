/*
 * Queue with an Add method that delegates to Enqueue, which lets collection initializers fill it.
 */
using System.Collections.Generic;

namespace Normevex.Core
{
    public class AddQueue<T> : Queue<T>
    {
        public void Add(T item)
        {
            Enqueue(item);
        }
    }
}
