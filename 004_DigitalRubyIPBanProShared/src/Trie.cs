using System.Collections.Generic;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Prefix tree: values by string key, found by the whole key or by a prefix of it
    /// </summary>
    /// <typeparam name="T">Value type</typeparam>
    public class Trie<T>
    {
        private class Node
        {
            public Dictionary<char, Node> Children { get; } = new Dictionary<char, Node>();
            public bool HasValue { get; set; }
            public T Value { get; set; }
        }

        private readonly Node root = new Node();

        private Node Find(string key)
        {
            Node node = root;
            foreach (char c in key)
            {
                if (!node.Children.TryGetValue(c, out node))
                {
                    return null;
                }
            }
            return node;
        }

        /// <summary>
        /// Get the value of a key
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="value">Receives the value, default if not found</param>
        /// <returns>True if found, false if not</returns>
        public bool TryGetValue(string key, out T value)
        {
            Node node = Find(key);
            value = (node is not null && node.HasValue ? node.Value : default);
            return node is not null && node.HasValue;
        }

        /// <summary>
        /// Add a key and value, replacing the value of an existing key
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="value">Value</param>
        public void Add(string key, T value)
        {
            Node node = root;
            foreach (char c in key)
            {
                if (!node.Children.TryGetValue(c, out Node child))
                {
                    node.Children[c] = child = new Node();
                }
                node = child;
            }
            node.Value = value;
            node.HasValue = true;
        }

        /// <summary>
        /// Get every key and value whose key starts with a prefix, the key equal to the prefix included
        /// </summary>
        /// <param name="prefix">Prefix</param>
        /// <returns>Keys and values</returns>
        public IEnumerable<KeyValuePair<string, T>> GetByPrefix(string prefix)
        {
            Node start = Find(prefix);
            if (start is null)
            {
                yield break;
            }
            Stack<KeyValuePair<string, Node>> stack = new Stack<KeyValuePair<string, Node>>();
            stack.Push(new KeyValuePair<string, Node>(prefix, start));
            while (stack.Count != 0)
            {
                var current = stack.Pop();
                if (current.Value.HasValue)
                {
                    yield return new KeyValuePair<string, T>(current.Key, current.Value.Value);
                }
                foreach (var child in current.Value.Children)
                {
                    stack.Push(new KeyValuePair<string, Node>(current.Key + child.Key, child.Value));
                }
            }
        }
    }
}
