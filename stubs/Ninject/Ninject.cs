// Stand-in for Ninject (dependency injection): a kernel built from one module, Bind<T>().ToMethod/To,
// InSingletonScope and Get<T>. The last binding of a type wins.
using System;
using System.Collections.Generic;
using Ninject.Modules;

namespace Ninject
{
    public interface IKernel
    {
        BindingSyntax<T> Bind<T>();
        T Get<T>();
    }

    public sealed class BindingSyntax<T>
    {
        private Func<IKernel, T> factory;
        private bool singleton;
        private bool created;
        private T instance;
        private readonly IKernel kernel;

        internal BindingSyntax(IKernel kernel) => this.kernel = kernel;

        public BindingSyntax<T> ToMethod(Func<IKernel, T> method) { factory = method; return this; }
        /// <summary>
        /// In this stub the type is built only through its parameterless constructor, whereas
        /// Ninject injects constructor arguments.
        /// </summary>
        public BindingSyntax<T> To<TImplementation>() where TImplementation : T, new() => ToMethod(_ => new TImplementation());
        public void InSingletonScope() => singleton = true;

        internal T Resolve()
        {
            if (!singleton) return factory(kernel);
            lock (this)
            {
                if (!created) { instance = factory(kernel); created = true; }
                return instance;
            }
        }
    }

    public sealed class StandardKernel : IKernel
    {
        private readonly Dictionary<Type, object> bindings = new();

        public StandardKernel(NinjectModule module)
        {
            module.Kernel = this;
            module.Load();
        }

        public BindingSyntax<T> Bind<T>()
        {
            var binding = new BindingSyntax<T>(this);
            // In this stub a repeated Bind of a type replaces the earlier binding, whereas Ninject
            // keeps both and throws on Get when several match.
            lock (bindings) bindings[typeof(T)] = binding;
            return binding;
        }

        public T Get<T>()
        {
            object binding;
            lock (bindings)
                if (!bindings.TryGetValue(typeof(T), out binding)) throw new InvalidOperationException($"No binding for {typeof(T).Name}.");
            return ((BindingSyntax<T>)binding).Resolve();
        }
    }
}

namespace Ninject.Modules
{
    public abstract class NinjectModule
    {
        public IKernel Kernel { get; internal set; }
        public abstract void Load();
        protected BindingSyntax<T> Bind<T>() => Kernel.Bind<T>();
    }
}
