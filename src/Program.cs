/*
 * Asks a web service whether a newer set of signing files is available and, if one is offered,
 * downloads each file to its save path and records the new version number in a local text file.
 * Main first tries an address built from the URL saved in the last-URL file, with a 5000 timeout.
 * If anything in that attempt throws, it retries once against the configured default address with
 * a 10000 timeout. Both attempts share the same service object and serviceUrl, and every exception
 * is swallowed, so the program exits silently either way.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using JavaSignUpdater.BIZDocsJSU;

namespace JavaSignUpdater
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool success = false;
            string serviceUrl = null;
            // One client object serves both attempts; the fallback overwrites its Timeout and Url
            // before calling again.
            DataAccessingServices service = new DataAccessingServices();

            try
            {
                service.Timeout = 5000;

                string[] fileNames = null;
                string[] servicePaths = null;
                string[] updateNames = null;
                string[] savePaths = null;
                // With these defaults, a missing version file counts as version 1; the service
                // call fills version and the four arrays through the ref parameters.
                int installedVersion = 1;
                int version = 1;
                bool anyOldFileExists = false;

                if (File.Exists(@"C:\EBYSEIMZA\lastebysurl.txt"))
                    serviceUrl = File.ReadAllText(@"C:\EBYSEIMZA\lastebysurl.txt");

                if (serviceUrl != null)
                    service.Url = new Uri(serviceUrl.Split('/')[0] + serviceUrl.Split('/')[1] + @"//" + serviceUrl.Split('/')[2] + @"/Dys/IntegrationManagement/DataAccessingServices.asmx").ToString();

                if (File.Exists(@"C:\EBYSEIMZA\bzdocsjavaeimzaver.txt"))
                    installedVersion = Convert.ToInt32(File.ReadAllText(@"C:\EBYSEIMZA\bzdocsjavaeimzaver.txt"));

                // Only a true result leads to any download; the raw saved URL, which may be null,
                // is sent to the service as well.
                if (service.CheckBIZDocsJavaSignUpdate( Environment.MachineName, serviceUrl, installedVersion, Environment.OSVersion.ToString(), Environment.Is64BitOperatingSystem,
                                                        ref fileNames, ref servicePaths, ref updateNames, ref savePaths, ref version, ref anyOldFileExists))
                {
                    // Files are fetched when the service reports outdated files, even if the
                    // version has not risen. The loop expects all four arrays to have at least
                    // fileNames.Length entries, and any download or write failure jumps to the
                    // catch.
                    if (anyOldFileExists || version > installedVersion)
                    {
                        ServicePointManager.DefaultConnectionLimit = 1000;
                        using (WebClient client = new WebClient())
                            for (int i = 0; i < fileNames.Length; i++)
                            {
                                byte[] fileData = client.DownloadData(servicePaths[i] + fileNames[i]);

                                File.WriteAllBytes(savePaths[i] + updateNames[i], fileData);
                            }

                        // The version file is rewritten only after every file has been saved, so a
                        // failure partway through leaves the old number and the next run compares
                        // against it again.
                        if (File.Exists(@"C:\EBYSEIMZA\bzdocsjavaeimzaver.txt"))
                            File.Delete(@"C:\EBYSEIMZA\bzdocsjavaeimzaver.txt");

                        File.WriteAllText(@"C:\EBYSEIMZA\bzdocsjavaeimzaver.txt", version.ToString());
                    }
                }

                // Reached only when nothing above threw, including when no update was needed, and
                // this skips the fallback attempt.
                success = true;
            }
            catch (Exception)
            {
            }

            if (!success)
            {
                try
                {
                    service.Timeout = 10000;

                    string[] fileNames = null;
                    string[] servicePaths = null;
                    string[] updateNames = null;
                    string[] savePaths = null;
                    int installedVersion = 1;
                    int version = 1;
                    bool anyOldFileExists = false;

                    // The fallback uses the configured default address instead of one derived from
                    // the saved URL, but serviceUrl still holds the value read earlier.
                    service.Url = new Uri(Properties.Settings.Default.JavaSignUpdater_BIZDocsJSU_DataAccessingServices).ToString();

                    if (File.Exists(@"C:\EBYSEIMZA\bzdocsjavaeimzaver.txt"))
                        installedVersion = Convert.ToInt32(File.ReadAllText(@"C:\EBYSEIMZA\bzdocsjavaeimzaver.txt"));

                    if (service.CheckBIZDocsJavaSignUpdate( Environment.MachineName, serviceUrl, installedVersion, Environment.OSVersion.ToString(), Environment.Is64BitOperatingSystem,
                                                            ref fileNames, ref servicePaths, ref updateNames, ref savePaths, ref version, ref anyOldFileExists))
                    {
                        if (anyOldFileExists || version > installedVersion)
                        {
                            ServicePointManager.DefaultConnectionLimit = 1000;
                            using (WebClient client = new WebClient())
                                for (int i = 0; i < fileNames.Length; i++)
                                {
                                    byte[] fileData = client.DownloadData(servicePaths[i] + fileNames[i]);

                                    File.WriteAllBytes(savePaths[i] + updateNames[i], fileData);
                                }

                            if (File.Exists(@"C:\EBYSEIMZA\bzdocsjavaeimzaver.txt"))
                                File.Delete(@"C:\EBYSEIMZA\bzdocsjavaeimzaver.txt");

                            File.WriteAllText(@"C:\EBYSEIMZA\bzdocsjavaeimzaver.txt", version.ToString());
                        }
                    }

                    success = true;
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
