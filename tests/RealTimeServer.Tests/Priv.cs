/*
 * Reflection helpers that let tests call the classifier's non-public methods and read or set its
 * fields, plus a fresh folder for each test.
 */
using System;
using System.IO;
using System.Reflection;

namespace RealTimeServer.Tests
{
    /// <summary>
    /// Reaches the classifier's private members, through which its jobs run.
    /// </summary>
    internal static class Priv
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Takes the first method with this name and argument count, so overloads are told apart
        /// only by count. Exceptions thrown inside come back wrapped in TargetInvocationException.
        /// </summary>
        public static object Call(object target, string name, params object[] args)
        {
            foreach (MethodInfo method in target.GetType().GetMethods(Flags))
            {
                if (method.Name == name && method.GetParameters().Length == args.Length)
                    return method.Invoke(target, args);
            }
            throw new MissingMethodException(name);
        }

        public static T Get<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, Flags).GetValue(target);
        }

        public static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, Flags).SetValue(target, value);
        }

        /// <summary>
        /// A new empty folder under the temp path, named by a GUID so no two tests share one.
        /// </summary>
        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "rts-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
