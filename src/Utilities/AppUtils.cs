using System;
using System.IO;
using System.Reflection;

namespace DeviceFirmwareUpdaterPC.Utilities
{
    public class AppUtils
    {
        public string GetAssemblyTitle()
        {
            // Get all Title attributes on this assembly
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
            // If there is at least one Title attribute
            if (attributes.Length > 0)
            {
                // Select the first one
                var titleAttribute = (AssemblyTitleAttribute)attributes[0];
                // If it is not an empty string, return it
                if (titleAttribute.Title != "")
                    return titleAttribute.Title;
            }


            // If there was no Title attribute, or if the Title attribute was the empty string, return the .exe name
            return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().GetName().Name);
        }

        public string GetAssemblyProduct()
        {
            // Get all Product attributes on this assembly
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            // If there aren't any Product attributes, return an empty string
            if (attributes.Length == 0)
                return "";
            // If there is a Product attribute, return its value
            return ((AssemblyProductAttribute)attributes[0]).Product;
        }

        /// <summary>
        /// Uses the calling assembly, unlike the other getters, so the version returned depends on
        /// who calls this.
        /// </summary>
        public Version GetAssemblyVersion()
        {
            // Get Version attributes on this assembly
            return Assembly.GetCallingAssembly().GetName().Version;
        }

        public string GetAssemblyCompany()
        {
            // Get all Company attributes on this assembly
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
            // If there aren't any Company attributes, return an empty string
            if (attributes.Length == 0)
                return "";
            // If there is a Company attribute, return its value
            return ((AssemblyCompanyAttribute)attributes[0]).Company;
        }

        public string GetAssemblyDescription()
        {
            // Get all Description attributes on this assembly
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
            // If there aren't any Description attributes, return an empty string
            if (attributes.Length == 0)
                return "";
            // If there is a Description attribute, return its value
            return ((AssemblyDescriptionAttribute)attributes[0]).Description;
        }

        public string GetAssemblyPath()
        {
            // CodeBase is a URI string, so the result keeps the "file:" form rather than a plain
            // local path.
            return GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
        }

        /// <summary>
        /// Approximated by the last write time of the main module file; returns DateTime.MinValue
        /// when no module is found.
        /// </summary>
        public DateTime GetAssemblyBuildDate()
        {
            Module[] modules = Assembly.GetExecutingAssembly().GetModules();
            return (modules.Length < 1) ? new DateTime() : File.GetLastWriteTime(modules[0].FullyQualifiedName);
        }

        /// <summary>
        /// Returns an empty string instead of throwing on an invalid path.
        /// </summary>
        public string GetDirectoryName(string fileNameAndPath)
        {
            try
            {
                return Path.GetDirectoryName(fileNameAndPath);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
