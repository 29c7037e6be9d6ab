/*
 * Returns the bytes of a bundled asset, first from a manifest resource in this assembly, then from
 * a file next to the assembly, then from an "EA" subfolder there. Any failure in either step is
 * swallowed and the next source is tried, so the result is null when nothing is found. The
 * properties call Get on every access and do not cache.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace LORVOTIA
{
    public static class Payload
    {
        public static byte[] Get(string resName, string fileName)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // GetManifestResourceStream returns null for an unknown name, which falls through
                // to the file lookup.
                using (var s = asm.GetManifestResourceStream(resName))
                {
                    if (s != null)
                    {
                        var ms = new MemoryStream();
                        s.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch { }
            try
            {
                var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // The folder beside the assembly is checked before its "EA" subfolder.
                foreach (var p in new[] { Path.Combine(dir, fileName), Path.Combine(Path.Combine(dir, "EA"), fileName) })
                    if (File.Exists(p)) return File.ReadAllBytes(p);
            }
            catch { }
            return null;
        }
        public static byte[] Ex5 { get { return Get("LORVOTIA.ex5", "GALBENO Trade Journal.ex5"); } }
        public static byte[] Ex4 { get { return Get("LORVOTIA.ex4", "GALBENO Trade Journal.ex4"); } }
        public static byte[] Guide { get { return Get("LORVOTIA.guide.pdf", "GALBENO Trade Journal - User Guide.pdf"); } }
        public static byte[] Logo { get { return Get("LORVOTIA.logo.png", "logo.png"); } }
        public static byte[] BigLogo { get { return Get("LORVOTIA.biglogo.png", "biglogo.png"); } }
    }
}
