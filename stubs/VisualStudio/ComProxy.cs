// Part of the Visual Studio stand-in (Visual Studio itself can't be had here): a transparent proxy
// that lets a small object answer one of Visual Studio's large interop interfaces. Each call goes
// to the target's public method of the same name and parameter count; a method the target lacks
// answers E_NOTIMPL (or the return type's default). The proxy can be cast to the interfaces it was
// made for and to those the target implements, or, when made for any interface, to every COM
// interface.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace VisualStudio.StandIn
{
    public class ComProxy : RealProxy, IRemotingTypeInfo
    {
        public const int E_NOTIMPL = unchecked((int)0x80004001);

        private object target;
        private Type[] types;
        private bool anyInterface;

        private ComProxy(object target, Type[] types) : base(types[0])
        {
            this.target = target;
            this.types = types;
        }

        public static T Create<T>(object target, params Type[] more)
        {
            return (T)new ComProxy(target, new[] { typeof(T) }.Concat(more).ToArray()).GetTransparentProxy();
        }

        /// <summary>
        /// Makes a proxy that can be cast to every COM interface.
        /// </summary>
        public static T CreateForAny<T>(object target)
        {
            return (T)new ComProxy(target, new[] { typeof(T) }) { anyInterface = true }.GetTransparentProxy();
        }

        public static object Create(object target, params Type[] types)
        {
            return new ComProxy(target, types).GetTransparentProxy();
        }

        /// <summary>
        /// Gets the object behind a proxy made here, or the object itself.
        /// </summary>
        public static object TargetOf(object proxy)
        {
            ComProxy p = RemotingServices.IsTransparentProxy(proxy) ? RemotingServices.GetRealProxy(proxy) as ComProxy : null;
            return p == null ? proxy : p.target;
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            MethodInfo method = (MethodInfo)call.MethodBase;
            object[] args = call.Args.ToArray();
            MethodInfo impl = target.GetType().GetMethods()
                .FirstOrDefault(m => m.Name == method.Name && m.GetParameters().Length == args.Length);
            if (impl == null && method.DeclaringType == typeof(object))
                impl = method;
            object ret;
            if (impl == null)
                ret = method.ReturnType == typeof(int) ? E_NOTIMPL :
                      method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
            else
            {
                try
                {
                    ret = impl.Invoke(target, args);
                }
                catch (TargetInvocationException e)
                {
                    return new ReturnMessage(e.InnerException, call);
                }
            }
            return new ReturnMessage(ret, args, args.Length, call.LogicalCallContext, call);
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o)
        {
            return types.Any(t => fromType.IsAssignableFrom(t)) || fromType.IsInstanceOfType(target)
                || anyInterface && fromType.IsInterface && fromType.IsImport;
        }
    }
}
