using System;
using System.Reflection;
using LANLETRA.ProRender.CADKit.Scripting;

namespace LANLETRA.ProRender.CADKit.Commands
{
    /// <summary>
    /// A public method call on a command target, kept by name and arguments. The target is
    /// resolved again on every Invoke, so the call still reaches a model that has been rebuilt
    /// under the same identifier.
    /// </summary>
    public class CommandMethod
    {
        public ICommandTarget Target { get; }

        public string MethodName { get; }

        public object[] Args { get; }

        public CommandMethod(ICommandTarget target, string methodName, params object[] args)
        {
            Target = target;
            MethodName = methodName;
            Args = args ?? new object[0];
        }

        /// <summary>
        /// Compares the arguments only, element by element with object.Equals; the method name is
        /// not part of the comparison.
        /// </summary>
        public bool ArgsEqual(object[] args)
        {
            if (args == null || args.Length != Args.Length)
            {
                return false;
            }

            for (int i = 0; i < Args.Length; i++)
            {
                if (!Equals(Args[i], args[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True when both name the same method on the same script identifier.
        /// </summary>
        public bool IsSameMethod(CommandMethod other)
        {
            return other != null &&
                   MethodName == other.MethodName &&
                   Target.ResolvedIdentifier == other.Target.ResolvedIdentifier;
        }

        /// <summary>
        /// Calls the first public instance method of that name whose parameters accept the
        /// arguments. Exceptions thrown by the method arrive wrapped in a
        /// TargetInvocationException.
        /// </summary>
        public object Invoke()
        {
            object resolved = Target.Resolved;
            return FindMethod(resolved.GetType()).Invoke(resolved, Args);
        }

        public void Record(IScriptEngine scripting)
        {
            scripting.RecordMethodCall(Target.ResolvedIdentifier, MethodName, Args);
        }

        private MethodInfo FindMethod(Type type)
        {
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (method.Name == MethodName && Accepts(method.GetParameters()))
                {
                    return method;
                }
            }

            throw new MissingMethodException(type.FullName, MethodName);
        }

        private bool Accepts(ParameterInfo[] parameters)
        {
            if (parameters.Length != Args.Length)
            {
                return false;
            }

            for (int i = 0; i < parameters.Length; i++)
            {
                Type parameterType = parameters[i].ParameterType;

                if (Args[i] == null)
                {
                    // Null fits any reference type or Nullable<T>.
                    if (parameterType.IsValueType && Nullable.GetUnderlyingType(parameterType) == null)
                    {
                        return false;
                    }
                }
                else if (!parameterType.IsInstanceOfType(Args[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
