using System;
using System.IO;
using Microsoft.Crm.Tools.Email.Providers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    /// <summary>
    /// The tracked samples of stubs/sample, copied where the programs read them.
    /// </summary>
    static class Sample
    {
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        public static string Folder
        {
            get { return Path.Combine(Root, "stubs", "sample"); }
        }

        /// <summary>
        /// Puts the sample router files next to the programs, as in the router's folder.
        /// </summary>
        public static void CopyRouterFiles()
        {
            foreach (string name in new[] { "Microsoft.Crm.Tools.EmailAgent.xml", "Microsoft.Crm.Tools.EmailAgent.Configuration.bin" })
                File.Copy(Path.Combine(Folder, name), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), true);
        }

        /// <summary>
        /// Copies the sample organizations into a new folder and points CRM_DATA at it.
        /// </summary>
        public static string NewOrganizations()
        {
            string data = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            foreach (string name in new[] { "Contoso.xml", "Fabrikam.xml", "Retired.xml" })
                File.Copy(Path.Combine(Folder, name), Path.Combine(data, name));
            Environment.SetEnvironmentVariable("CRM_DATA", data);
            return data;
        }

        public static CrmServiceClient Contoso()
        {
            return new CrmServiceClient(new Uri("http://localhost:5555/Contoso"));
        }

        private static string FindRoot(string folder)
        {
            while (!File.Exists(Path.Combine(folder, "BackEnd.sln")))
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return folder;
        }
    }
}
