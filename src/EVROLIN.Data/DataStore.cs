using System;
using System.IO;
using System.Web;
using System.Xml.Linq;

namespace EVROLIN.Data
{
    // The data file: App_Data/EVROLIN.xml is the seed; changes are saved to App_Data/Data.xml, which is loaded when it exists.
    public static class DataStore
    {
        static readonly string SavedPath = Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "Data.xml");
        /// <summary>
        /// Loaded once when the class is first used; later edits to either file are not picked up.
        /// </summary>
        static readonly XElement root = XDocument.Load(File.Exists(SavedPath) ? SavedPath : Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "EVROLIN.xml")).Root;

        public static XElement Root
        {
            get { return root; }
        }

        public static T Read<T>(Func<T> query)
        {
            lock (root)
            {
                return query();
            }
        }

        /// <summary>
        /// Read and Save share one lock, so a query never sees half a change; every change rewrites
        /// the whole file.
        /// </summary>
        public static void Save(Action change)
        {
            lock (root)
            {
                change();
                root.Save(SavedPath);
            }
        }
    }
}
