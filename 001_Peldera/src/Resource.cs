/*
 * Reads text from a file path if that file exists. Otherwise it reads an embedded resource of the
 * given assembly, or of the calling assembly.
 */
using System.IO;
using System.Reflection;

namespace Peldera {
    public class Resource {

        public static string ReadAllText(string path, Assembly assembly = null) {
            if (File.Exists(path)) {
                return File.ReadAllText(path);
            }
            if (assembly == null) {
                assembly = Assembly.GetCallingAssembly();
            }
            // Resource names are the assembly name, a dot, then the path, e.g. "Peldera.x.json".
            var name = assembly.GetName().Name + "." + path;
            // If no resource matches, the stream is null and the StreamReader constructor throws
            // ArgumentNullException.
            using (var stream = assembly.GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream)) {
                return reader.ReadToEnd();
            }
        }

    }
}
