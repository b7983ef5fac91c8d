// Stand-in for the Ninject container, which no package registry here serves.
// It holds only the surface the program calls: a kernel built from modules, Bind/To/ToSelf,
// InSingletonScope, WhenInjectedInto (a conditional binding wins over a plain one),
// [Inject] constructors else the greediest constructor it can fill, implicit transient
// self-binding of concrete classes, and IResolutionRoot resolving to the kernel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ninject.Modules;
using Ninject.Syntax;

namespace Ninject
{
    [AttributeUsage(AttributeTargets.Constructor)]
    public class InjectAttribute : Attribute
    {
    }

    public class ActivationException : Exception
    {
        public ActivationException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    public interface IKernel : IResolutionRoot
    {
    }

    public static class ResolutionExtensions
    {
        /// <summary>
        /// This stub's Get takes no arguments, while Ninject's Get&lt;T&gt; extension also accepts
        /// constructor and property parameters to pass to the activation.
        /// </summary>
        public static T Get<T>(this IResolutionRoot root)
        {
            return (T)root.Get(typeof(T));
        }
    }

    public class StandardKernel : IKernel
    {
        private readonly List<Binding> bindings = new List<Binding>();
        private readonly object singletonLock = new object();

        public StandardKernel(params INinjectModule[] modules)
        {
            foreach (var module in modules)
            {
                module.OnLoad(this);
            }
        }

        internal void AddBinding(Binding binding)
        {
            lock (bindings)
            {
                bindings.Add(binding);
            }
        }

        public object Get(Type service)
        {
            return Resolve(service, null, new Stack<Type>());
        }

        private object Resolve(Type service, Type target, Stack<Type> path)
        {
            if (service == typeof(IResolutionRoot) || service == typeof(IKernel))
            {
                return this;
            }

            Binding binding = FindBinding(service, target);
            if (binding == null)
            {
                if (service.IsAbstract || service.IsInterface || service.IsValueType || service == typeof(string))
                {
                    throw new ActivationException($"No binding for {service.FullName}" + (target != null ? $" injected into {target.FullName}" : ""));
                }
                return Create(service, path);
            }

            if (!binding.Singleton)
            {
                return Create(binding.Implementation, path);
            }

            lock (singletonLock)
            {
                if (binding.Instance == null)
                {
                    binding.Instance = Create(binding.Implementation, path);
                }
                return binding.Instance;
            }
        }

        private Binding FindBinding(Type service, Type target)
        {
            lock (bindings)
            {
                var candidates = bindings.Where(b => b.Service == service).ToList();
                // When several unconditional bindings match the same service, this stub quietly
                // takes the first one registered, while Ninject throws an ActivationException
                // because more than one matching binding is available.
                return candidates.FirstOrDefault(b => b.WhenInjectedInto != null && target != null && b.WhenInjectedInto.IsAssignableFrom(target))
                       ?? candidates.FirstOrDefault(b => b.WhenInjectedInto == null);
            }
        }

        private bool CanResolve(Type service, Type target)
        {
            if (service == typeof(IResolutionRoot) || service == typeof(IKernel) || FindBinding(service, target) != null)
            {
                return true;
            }
            return !(service.IsAbstract || service.IsInterface || service.IsValueType || service == typeof(string) || service.IsPrimitive);
        }

        private object Create(Type type, Stack<Type> path)
        {
            if (path.Contains(type))
            {
                throw new ActivationException("Cyclical dependency: " + string.Join(" <- ", path.Select(t => t.Name)) + " <- " + type.Name);
            }

            var constructors = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance);
            ConstructorInfo constructor = constructors.FirstOrDefault(c => c.IsDefined(typeof(InjectAttribute), false))
                ?? constructors.Where(c => c.GetParameters().All(p => CanResolve(p.ParameterType, type)))
                    .OrderByDescending(c => c.GetParameters().Length)
                    .FirstOrDefault();
            if (constructor == null)
            {
                throw new ActivationException($"No usable constructor for {type.FullName}");
            }

            path.Push(type);
            try
            {
                var arguments = constructor.GetParameters().Select(p => Resolve(p.ParameterType, type, path)).ToArray();
                return constructor.Invoke(arguments);
            }
            catch (TargetInvocationException e)
            {
                throw new ActivationException($"Error activating {type.FullName}: {e.InnerException?.Message}", e.InnerException);
            }
            finally
            {
                path.Pop();
            }
        }
    }

    internal class Binding
    {
        public Type Service;
        public Type Implementation;
        public Type WhenInjectedInto;
        public bool Singleton;
        public object Instance;
    }
}

namespace Ninject.Syntax
{
    public interface IResolutionRoot
    {
        object Get(Type service);
    }

    public interface IBindingToSyntax<T>
    {
        IBindingWhenInNamedWithOrOnSyntax<T> To<TImplementation>() where TImplementation : T;

        IBindingWhenInNamedWithOrOnSyntax<T> ToSelf();
    }

    public interface IBindingWhenInNamedWithOrOnSyntax<T>
    {
        IBindingWhenInNamedWithOrOnSyntax<T> InSingletonScope();

        IBindingWhenInNamedWithOrOnSyntax<T> WhenInjectedInto<TParent>();
    }

    internal class BindingBuilder<T> : IBindingToSyntax<T>, IBindingWhenInNamedWithOrOnSyntax<T>
    {
        private readonly Binding binding;

        public BindingBuilder(Binding binding)
        {
            this.binding = binding;
        }

        public IBindingWhenInNamedWithOrOnSyntax<T> To<TImplementation>() where TImplementation : T
        {
            binding.Implementation = typeof(TImplementation);
            return this;
        }

        public IBindingWhenInNamedWithOrOnSyntax<T> ToSelf()
        {
            binding.Implementation = typeof(T);
            return this;
        }

        public IBindingWhenInNamedWithOrOnSyntax<T> InSingletonScope()
        {
            binding.Singleton = true;
            return this;
        }

        public IBindingWhenInNamedWithOrOnSyntax<T> WhenInjectedInto<TParent>()
        {
            binding.WhenInjectedInto = typeof(TParent);
            return this;
        }
    }
}

namespace Ninject.Modules
{
    public interface INinjectModule
    {
        /// <summary>
        /// Modules receive the concrete StandardKernel here, while Ninject's INinjectModule.OnLoad
        /// takes an IKernel.
        /// </summary>
        void OnLoad(StandardKernel kernel);
    }

    public abstract class NinjectModule : INinjectModule
    {
        private StandardKernel kernel;

        public abstract void Load();

        public void OnLoad(StandardKernel kernel)
        {
            this.kernel = kernel;
            Load();
        }

        protected IBindingToSyntax<T> Bind<T>()
        {
            var binding = new Binding { Service = typeof(T), Implementation = typeof(T) };
            kernel.AddBinding(binding);
            return new BindingBuilder<T>(binding);
        }
    }
}
