/*
 * Exposes the version of the assembly containing this code, read once through reflection when the
 * object is constructed.
 */
using System;
using System.Reflection;
using QuaveRia.Core.Contracts;

namespace QuaveRia.Wpf.Helpers
{
    public class ApplicationInformation : IApplicationInformation
    {
        public Version Version { get; private set; }

        public ApplicationInformation()
        {
            Version = Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
