/*
 * Loads an assembly from an embedded resource and hands it to the runtime when it asks to resolve
 * a resource. EnsureResolverAttached subscribes OnResourceResolve to ResourceResolve once. The
 * first resolve request then reads the embedded data under syncRoot. The resolver returns the
 * loaded assembly when the requested name matches one of the names stored with it, ignoring case.
 * Otherwise it returns null.
 */
using System;
using System.IO;
using System.Reflection;

internal class AssemblyResolver
{
    private static Assembly loadedAssembly;
    private static object syncRoot;

    /// <summary>
    /// Non-zero once the handler is subscribed. It is checked both before and inside the lock, so
    /// concurrent callers subscribe only once.
    /// </summary>
    private static int resolverAttached;

    private static string[] resourceNames;

    private static NameResolver nameResolver;

    static AssemblyResolver()
    {
        syncRoot = new object();
        nameResolver = new NameResolver(GetResourceName);
    }

    public static void EnsureResolverAttached()
    {
        if (resolverAttached == 0)
            try
            {
                System.Threading.Monitor.Enter(syncRoot);
                if (resolverAttached == 0)
                {
                    AppDomain.CurrentDomain.ResourceResolve += OnResourceResolve;
                    resolverAttached = 1;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(syncRoot);
            }
    }

    /// <summary>
    /// XORs each character with 119 and with key; FindAssembly passes 118.
    /// </summary>
    public static string GetResourceName(int key)
    {
        char[] chars = "{@cik".ToCharArray();
        int i = chars.Length;
        while (--i >= 0) chars[i] = (char)(chars[i] ^ 119 ^ key);
        return new string(chars);
    }

    public static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
    {
        return FindAssembly(args.Name);
    }

    /// <summary>
    /// The first call loads under the lock. If the resource is missing or any step throws,
    /// resourceNames stays null and the next request tries again. Once the names are set, calls
    /// skip the lock and only compare names.
    /// </summary>
    private static Assembly FindAssembly(string name)
    {
        if (resourceNames is null)
        {
            System.Threading.Monitor.Enter(syncRoot);
            try
            {
                if (resourceNames is null)
                {
                    var st = typeof(AssemblyResolver).Assembly.GetManifestResourceStream(nameResolver(118));
                    if (st != null) loadedAssembly = LoadEmbeddedAssembly(st);
                }
            }
            catch
            {
                // A fall back in case anything above fails for any reason
            }
            finally
            {
                System.Threading.Monitor.Exit(syncRoot);
            }
        }

        if (resourceNames is not null)
        {
            for (int i = 0, t = resourceNames.Length; i < t; ++i)
            {
                if (string.Equals(name, resourceNames[i], StringComparison.OrdinalIgnoreCase))
                    return loadedAssembly;
            }
        }

        // in case we did not find the dll
        return null;
    }

    /// <summary>
    /// The expected layout is a name count XORed with a constant, then that many strings with each
    /// character XORed with 3848. After them come a byte length XORed with another constant and the
    /// image passed to Assembly.Load.
    /// </summary>
    private static Assembly LoadEmbeddedAssembly(Stream stream)
    {
        BinaryReader br = new BinaryReader(StreamWrapper.ex(stream));
        int nameCount, length;
        string[] resNames;
        byte[] assemblyBytes;
        string encodedName;

        nameCount = br.ReadInt32() ^ 665761075;
        resNames = new string[nameCount];
        for (int i = 0; i < nameCount; ++i)
        {
            encodedName = br.ReadString();
            char[] chars = new char[encodedName.Length];
            for (int j = 0; j < chars.Length; j++) chars[j] = (char)(encodedName[j] ^ 3848);

            resNames[i] = new string(chars);
        }

        length = br.ReadInt32() ^ 990237666;
        assemblyBytes = new byte[length];
        br.Read(assemblyBytes, 0, length);
        loadedAssembly = Assembly.Load(assemblyBytes);

        // Set only once the assembly is loaded, so no thread matches a name before it is there,
        // and a failed read or load leaves the names unset and is retried.
        resourceNames = resNames;
        return loadedAssembly;
    }

    private delegate string NameResolver(int key);
}
