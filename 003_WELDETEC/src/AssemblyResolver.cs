/*
 * Answers failed resource lookups with assemblies loaded on demand, but only for names in a fixed
 * table and, when the stack can be read, only for lookups with a method of this assembly above the
 * handler. On the first lookup the table is parsed once, under a lock, into a shared dictionary of
 * lazily loaded entries. Each entry keeps its assembly after the first successful load and returns
 * that same instance to later lookups.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

internal static class AssemblyResolver
{
    /// <summary>
    /// Assembly holding this class; it serves both as the lock for building the table and as the
    /// identity compared against stack frames.
    /// </summary>
    private static readonly Assembly _assembly;
    /// <summary>
    /// Null until the first lookup; volatile so a thread that sees it non-null also sees the
    /// dictionary fully filled.
    /// </summary>
    private static volatile Dictionary<string, AssemblyEntry> _infos;

    static AssemblyResolver()
    {
        AssemblyResolver._assembly = typeof(AssemblyResolver).Assembly;
    }

    internal static void RegisterResolver()
    {
        AppDomain.CurrentDomain.ResourceResolve += new ResolveEventHandler(AssemblyResolver.ResolveResourceAssembly);
    }

    private static Assembly ResolveResourceAssembly(object sender, ResolveEventArgs e)
    {
        AssemblyResolver.CreateAssemblyInfosIfNeeded();
        Dictionary<string, AssemblyEntry> infos = AssemblyResolver._infos;
        AssemblyEntry info;
        if (!infos.TryGetValue(e.Name, out info))
        {
            return null;
        }
        // The dictionary check runs before the costlier stack walk. A lookup with no frame from
        // this assembly gets null.
        if (!AssemblyResolver.IsCallerMyApplication())
        {
            return null;
        }
        return info.GetAssembly();
    }

    private static void CreateAssemblyInfosIfNeeded()
    {
        // Double-checked locking: once the table exists, the fast path skips the lock, and the
        // repeat check inside the lock stops two waiting threads from both building it.
        if (AssemblyResolver._infos != null)
        {
            return;
        }
        Assembly executingAssembly = AssemblyResolver._assembly;
        Monitor.Enter(executingAssembly);
        try
        {
            if (AssemblyResolver._infos == null)
            {
                string assemblyTable = "Braronex_Updater, Version=1.0.2.0, Culture=neutral, PublicKeyToken=87dee022d046d7c1|Microsoft.VisualBasic, Version=9.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a|Microsoft.VisualBasic.Compatibility, Version=9.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a|Microsoft.VisualBasic.Compatibility.Data, Version=9.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a|Presentation, Version=3.5.0.0, Culture=neutral, PublicKeyToken=null|Shared, Version=1.0.3.3, Culture=neutral, PublicKeyToken=87dee022d046d7c1|SearchFramework, Version=0.1.0.0, Culture=neutral, PublicKeyToken=87dee022d046d7c1|System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089|System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089|System.Data, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089|System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a|System.Web, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a|System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35|System.Windows.Forms, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089|System.Xml, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089|System.Xml.Linq, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089|Web, Version=1.0.1.7, Culture=neutral, PublicKeyToken=87dee022d046d7c1|WebFramework, Version=0.1.0.0, Culture=neutral, PublicKeyToken=87dee022d046d7c1|WindowsBase, Version=0.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35";
                // The table holds no ':' separator, so this yields one group. Splitting that group
                // on '|' makes its first name the one entry to load, and maps every later name to
                // that same entry.
                string[] groups = assemblyTable.Split(new char[] { ':' });
                // Ordinal keys must match the requested name exactly, including case; Add throws
                // on a duplicate key.
                Dictionary<string, AssemblyEntry> dictionary = new Dictionary<string, AssemblyEntry>(2, StringComparer.Ordinal);
                for (int i = 0; i != groups.Length; i++)
                {
                    string[] parts = groups[i].Split(new char[] { '|' });
                    AssemblyEntry entry = new AssemblyEntry(parts[0]);
                    for (int j = 1; j != parts.Length; j++)
                    {
                        dictionary.Add(parts[j], entry);
                    }
                }
                AssemblyResolver._infos = dictionary;
            }
        }
        finally
        {
            Monitor.Exit(executingAssembly);
        }
    }

    private static bool IsCallerMyApplication()
    {
        try
        {
            StackFrame[] frames = new StackTrace().GetFrames();
            // Starts at index 2 to skip this method and the resolve handler, so only frames above
            // the handler count.
            for (int i = 2; i < frames.Length; i++)
            {
                if (frames[i].GetMethod().Module.Assembly == AssemblyResolver._assembly)
                {
                    return true;
                }
            }
            return false;
        }
        catch
        {
            // If the stack cannot be read, the lookup is treated as coming from this application.
            return true;
        }
    }

    private sealed class AssemblyEntry
    {
        private readonly string _name;
        private volatile Assembly _loadedAssembly;

        internal AssemblyEntry(string name)
        {
            this._name = name;
        }

        internal Assembly GetAssembly()
        {
            // If Assembly.Load throws, the field stays null, so the next call tries to load again.
            if (this._loadedAssembly == null)
            {
                Monitor.Enter(this);
                try
                {
                    if (this._loadedAssembly == null)
                    {
                        this._loadedAssembly = Assembly.Load(this._name);
                    }
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
            return this._loadedAssembly;
        }
    }
}
