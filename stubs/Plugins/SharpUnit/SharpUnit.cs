// Stand-in for SharpUnit (namespace SharpUnit): test case base, assertions and a small runner; not the library's code.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SharpUnit
{
    [AttributeUsage(AttributeTargets.Method)]
    public class UnitTest : Attribute { }

    public class TestCase
    {
        public virtual void SetUp() { }
        public virtual void TearDown() { }
    }

    public class TestException : Exception
    {
        public TestException(string message) : base(message) { }
    }

    public static class Assert
    {
        static void Fail(string what, string message)
        {
            throw new TestException(string.IsNullOrEmpty(message) ? what : message + " (" + what + ")");
        }

        public static void True(bool condition, string message = null) { if (!condition) Fail("expected true", message); }

        public static void False(bool condition, string message = null) { if (condition) Fail("expected false", message); }

        public static void Null(object value, string message = null) { if (value != null) Fail("expected null, got " + value, message); }

        public static void NotNull(object value, string message = null) { if (value == null) Fail("expected not null", message); }

        public static void Equal<T>(T wanted, T got, string message = null)
        {
            if (!EqualityComparer<T>.Default.Equals(wanted, got))
                Fail("expected " + Show(wanted) + ", got " + Show(got), message);
        }

        static string Show(object o) { return o == null ? "null" : "<" + o + ">"; }
    }

    // Runs the [UnitTest] methods of TestCase classes: SetUp, the method, TearDown, each on a new
    // instance. Returns one line per failure ("Class.Method: message").
    public static class TestRunner
    {
        public static List<string> Run(Type type)
        {
            var failures = new List<string>();
            foreach (var m in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.GetCustomAttribute<UnitTest>() == null || m.GetParameters().Length != 0) continue;
                string name = type.Name + "." + m.Name;
                TestCase test;
                try { test = (TestCase)Activator.CreateInstance(type, true); }
                catch (Exception e) { failures.Add(name + ": cannot create the test case: " + Message(e)); continue; }
                try
                {
                    test.SetUp();
                    m.Invoke(test, null);
                }
                catch (Exception e) { failures.Add(name + ": " + Message(e)); }
                finally
                {
                    try { test.TearDown(); }
                    catch (Exception e) { failures.Add(name + " (TearDown): " + Message(e)); }
                }
            }
            return failures;
        }

        public static List<Type> TestCases(Assembly assembly)
        {
            Type[] all;
            try { all = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { all = e.Types; }
            var types = new List<Type>();
            foreach (var t in all)
                if (t != null && !t.IsAbstract && t != typeof(TestCase) && typeof(TestCase).IsAssignableFrom(t)) types.Add(t);
            types.Sort((a, b) => string.CompareOrdinal(a.FullName, b.FullName));
            return types;
        }

        static string Message(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            return e is TestException ? e.Message : e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace;
        }
    }
}
