/*
 * Loads assemblies stored as embedded resources of the running assembly and keeps them in a shared
 * table keyed by full name, so Get can return them later by that name. Load first tries to load
 * the resource bytes directly in memory. If that throws, it writes the bytes to a file of the
 * given name in the temp folder and loads from there, reusing an existing file whose SHA1 hash
 * matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

public class EmbeddedAssembly
{
    /// <summary>
    /// Throws when the resource name is not found; loading the same assembly a second time ends in
    /// an exception from the second Add, because its full name is already a key.
    /// </summary>
    public static void Load(string embeddedResource, string fileName)
    {
        if (dic == null)
            dic = new Dictionary<string, Assembly>();

        byte[] ba = null;
        Assembly asm = null;
        Assembly curAsm = Assembly.GetExecutingAssembly();

        using (Stream stm = curAsm.GetManifestResourceStream(embeddedResource))
        {
            if (stm == null)
                throw new Exception(embeddedResource + " is not found in Embedded Resources.");

            ba = new byte[(int)stm.Length];
            stm.Read(ba, 0, (int)stm.Length);
            // Any failure here, including a duplicate key, is swallowed and leads to the temp-file
            // path below.
            try
            {
                asm = Assembly.Load(ba);
                dic.Add(asm.FullName, asm);
                return;
            }
            catch
            {
            }
        }

        //Fallback loading into memory didnt work, so trying to load from FS
        bool fileOk = false; 
        string tempFile = "";
        using (var sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider())
        {
            // The hash is only compared, so a matching temp file is reused and any other file is
            // overwritten.
            var origHash = BitConverter.ToString(sha1.ComputeHash(ba)).Replace("-", String.Empty);

            tempFile = Path.GetTempPath() + fileName;
            if (File.Exists(tempFile))
            {
                var tempHash = BitConverter.ToString(sha1.ComputeHash(File.ReadAllBytes(tempFile))).Replace("-", String.Empty);
                if (origHash == tempHash)
                {
                    fileOk = true;
                }
                else
                {
                    fileOk = false;
                }
            }
            else
            {
                fileOk = false;
            }
        }

        if (!fileOk)
        {
            File.WriteAllBytes(tempFile, ba);
        }

        asm = Assembly.LoadFile(tempFile);
        dic.Add(asm.FullName, asm);
    }

    public static Assembly Get(string assemblyFullName)
    {
        // Returns null before any Load and for names never loaded.
        if (dic == null || dic.Count == 0)
            return null;

        if (dic.ContainsKey(assemblyFullName))
            return dic[assemblyFullName];

        return null;
    }

    /// <summary>
    /// Created on the first Load and shared by all callers.
    /// </summary>
    static Dictionary<string, Assembly> dic = null;
}
