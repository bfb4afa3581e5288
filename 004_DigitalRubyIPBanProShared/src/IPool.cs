using System;

namespace DigitalRuby.IPBanProShared
{
    /// <summary>
    /// Represents an object that can be obtained from a pool
    /// </summary>
    public interface IPoolable
    {
        /// <summary>
        /// Assign this action to fire when disposed. The pool should clear the existing dispose action when setting a new action.
        /// </summary>
        Action Disposed { get; set; }
    }

    /// <summary>
    /// A pool
    /// </summary>
    public interface IPool
    {
        /// <summary>
        /// Get an object from the pool. If the pool is empty, a new object is created.
        /// </summary>
        /// <typeparam name="T">Type of object to get</typeparam>
        /// <param name="args">Constructors arguments if a new object is created</param>
        /// <returns>Object</returns>
        T GetOrCreate<T>(params object[] args) where T : class, IPoolable;

        /// <summary>
        /// Determine if a poolable is valid for the pool in its current state
        /// </summary>
        /// <param name="obj">Poolable object</param>
        /// <returns>True if contains, false otherwise</returns>
        public bool Contains(IPoolable obj);

        /// <summary>
        /// Clear the pool. Objects are discarded if they are returned afterwards, instead of adding back to the pool.
        /// </summary>
        public void Clear();
    }

    /// <summary>
    /// Represents a constructor, given generic arguments
    /// </summary>
    /// <typeparam name="T">Type to construct</typeparam>
    /// <param name="args">Constructor arguments</param>
    /// <returns>Instance of the type</returns>
    public delegate T ObjectActivator<T>(params object[] args);
}
