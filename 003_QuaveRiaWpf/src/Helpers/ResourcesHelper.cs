/*
 * Lists the keys stored in the entry assembly's compiled WPF resource blob, sorted, optionally
 * narrowed to keys containing a substring; it returns null when that blob is absent.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace QuaveRia.Wpf.Helpers
{
    static public class ResourcesHelper
    {
        static public string[] GetResourceNames(string containString = null)
        {
            var currentAssembly = Assembly.GetEntryAssembly();

            // For an executable whose assembly is named App, the stream looked up is
            // App.g.resources.
            var resourceName = currentAssembly.GetName().Name + ".g.resources";
            using (var stream = currentAssembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    return null;

                using (var reader = new ResourceReader(stream))
                {
                    var resourceList = reader.Cast<DictionaryEntry>().Select(entry => (string)entry.Key).ToList();
                    resourceList.Sort();

                    if (string.IsNullOrWhiteSpace(containString)) return resourceList.ToArray();                    
                    // Contains is case-sensitive, so a filter of "Images" misses a key spelled
                    // "images/a.png".
                    return resourceList.Where(p => p.Contains(containString)).ToArray();
                }
            }
        }
    }
}
