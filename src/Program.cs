/*
 * Converts each dashboard version folder under app_data/bi in the working directory into a single
 * .sydj archive, then deletes the files it packed. Main walks the tenant and resource folders
 * whose names parse as GUIDs and reads the dashboard name from dashboard.json. It then calls
 * ZipFolders, which builds a zip through the recursive AddFilesToArchive and renames it to .sydj.
 * AddFilesToArchive records every packed file and subfolder in the shared static DeleteFiles list.
 * Main calls DeleteJsonFiles to remove those paths only when no version failed, so after any
 * failure the source files stay in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SYDJConversion
{
    /// <summary>
    /// Holds the one value read from dashboard.json; under DataContract, Newtonsoft.Json maps only
    /// DataMember properties, here the JSON "name" value.
    /// </summary>
    [Serializable]
    [DataContract]
    public class DashboardJson
    {
        [DataMember]
        public string name { get; set; }
    }

    public class SYDJConversion
    {
        /// <summary>
        /// Paths already packed into archives, in the order they were added, shared by every
        /// version processed in one run; each folder comes after its own contents, so emptied
        /// folders can be deleted without recursion.
        /// </summary>
        public static List<string> DeleteFiles = new List<string>();

        public static async Task Main(string[] args)
        {
            Console.WriteLine("Resource file conversion started in the app_data folder");

            // Resolved against the working directory, so the tool must be started from the folder
            // that holds app_data.
            var appDataFolder = Path.Combine(Directory.GetCurrentDirectory(), "app_data", "bi");
            bool hasFailure = false;
            var failureList = new List<string>();

            if(!Directory.Exists(appDataFolder))
            {
                Console.WriteLine("app_data folder is not found");
            }    
            else
            {
                var tenantFolders = Directory.GetDirectories(appDataFolder);              

                foreach (var tenant in tenantFolders)
                {
                    string lastFolder = Path.GetFileName(tenant);
                    var resourceFolder = Path.Combine(tenant, "resources");
                    // Folders whose names are not GUIDs, and tenants without a resources folder,
                    // are skipped silently and print no completion line.
                    if (Guid.TryParse(lastFolder, out var tenantId) && Directory.Exists(resourceFolder))
                    {
                        var resourceFolders = Directory.GetDirectories(resourceFolder);

                        foreach (var resource in resourceFolders)
                        {
                            lastFolder = Path.GetFileName(resource);
                            if (Guid.TryParse(lastFolder, out var itemId))
                            {
                                var versionFolders = Directory.GetDirectories(resource);                                

                                // Resource folders where no version has a dashboard.json are left
                                // untouched.
                                if(versionFolders.Any(i => File.Exists(Path.Combine(i, "dashboard.json"))))
                                {
                                    foreach (var version in versionFolders)
                                    {
                                        try
                                        {
                                            if(File.Exists(Path.Combine(version, "dashboard.json")))
                                            {
                                                var jsonString = File.ReadAllText(Path.Combine(version, "dashboard.json"));
                                                var dashboardContent = JsonConvert.DeserializeObject<DashboardJson>(jsonString);

                                                // A null name, or a null deserialized object, makes
                                                // this line throw and the catch below sets the flag;
                                                // a name of "Sales" gives "sales.zip" inside the
                                                // version folder.
                                                string zipFilePath = Path.Combine(version, dashboardContent.name.ToLower() + ".zip");

                                                bool isZipped = ZipFolders(version, zipFilePath);

                                                // ZipFolders returns false when it caught an
                                                // exception; those versions are reported by path.
                                                if(!isZipped)
                                                {
                                                    failureList.Add(version);
                                                }
                                            }
                                        }
                                        catch
                                        {
                                            // Exceptions from reading or parsing dashboard.json
                                            // only set a flag, so the version is not named in the
                                            // report.
                                            hasFailure = true;
                                        }
                                    }
                                }                                
                            }
                        }
                        Console.WriteLine($"\nTenant {tenantId} dashboards conversion completed");
                    }
                }
            }
            // Any failure skips deletion entirely, leaving the originals beside any .sydj files
            // already made; the path list takes precedence over the generic message.
            if(failureList.Count > 0)
            {
                Console.WriteLine("\n\nFollowing dashboards failed to convert");
                foreach (var failure in failureList)
                {
                    Console.WriteLine(failure);
                }
            }
            else if(hasFailure)
            {
                Console.WriteLine("\n\nSome dashboards failed to convert");
            }
            else
            {
                // 10 is the value DeleteJsonFiles returns when paths remain; the paths listed must
                // then be removed by hand.
                if(DeleteJsonFiles(0) == 10)
                {
                    Console.WriteLine($"\nNeed to delete the below files and folders due to some issue they are not deleted:\n{string.Join("\n", DeleteFiles)}");
                }
                else
                {
                    Console.WriteLine("\n\nAll dashboards converted successfully");
                }
            }
            // Keeps the console open until Enter is pressed.
            Console.ReadLine();
        }
        /// <summary>
        /// Tries to delete each queued path once per pass and returns the number of extra passes,
        /// e.g. 0 when the first pass clears everything and 1 when a second pass finishes the job.
        /// </summary>
        public static int DeleteJsonFiles(int retryCount)
        {
            var indexesToRemove = new List<int>();
            if (DeleteFiles.Count > 0)
            {
                foreach (var filePath in DeleteFiles)
                {
                    try
                    {
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                        else if (Directory.Exists(filePath))
                        {
                            // Directory.Delete without recursion throws on a non-empty folder; the
                            // empty catch keeps that path queued for a later pass.
                            Directory.Delete(filePath);
                        }
                        // Also reached when the path no longer exists, so entries that have
                        // vanished drop out of the queue.
                        indexesToRemove.Add(DeleteFiles.IndexOf(filePath));
                    }
                    catch
                    {
                    }
                }
            }

            if (indexesToRemove.Any())
            {
                // Removing from the highest index down keeps the lower indexes valid; the list
                // cannot be changed inside the foreach above.
                foreach (var index in indexesToRemove.OrderByDescending(i => i))
                {
                    DeleteFiles.RemoveAt(index);
                }

                // Another pass runs only if this pass removed something and paths remain. A return
                // value of 10 means some paths were still left, after ten passes or a pass that
                // removed nothing.
                if (DeleteFiles.Any())
                {
                    retryCount++;
                    if (retryCount < 10)
                    {
                        retryCount = DeleteJsonFiles(retryCount);
                    }
                }
            }
            return DeleteFiles.Any() ? 10 : retryCount;
        }
        /// <summary>
        /// Writes the folder's contents to zipFilePath and then renames the zip to the .sydj path;
        /// it returns false on any exception, which can leave a partial zip behind.
        /// </summary>
        public static bool ZipFolders(string folderPath, string zipFilePath)
        {
            try
            {
                if(File.Exists(zipFilePath))
                {
                    File.Delete(zipFilePath);
                }

                // ChangeExtension changes only the file's own extension, e.g. "c:\v1\sales.zip"
                // becomes "c:\v1\sales.sydj".
                var sydjPath = Path.ChangeExtension(zipFilePath, ".sydj");
                // An old .sydj would otherwise be packed into the new archive, and File.Move below
                // throws when its destination already exists.
                if(File.Exists(sydjPath))
                {
                    File.Delete(sydjPath);
                }

                using (FileStream zipToCreate = new FileStream(zipFilePath, FileMode.Create))
                {
                    using (ZipArchive archive = new ZipArchive(zipToCreate, ZipArchiveMode.Create))
                    {
                        // This only prints a message; GetFiles on a missing folder then throws, so
                        // the method returns false.
                        if (!Directory.Exists(folderPath))
                        {
                            Console.WriteLine($"Folder '{folderPath}' does not exist.");
                        }

                        DirectoryInfo folderInfo = new DirectoryInfo(folderPath);
                        AddFilesToArchive(folderInfo, archive, zipFilePath);
                    }
                }
                // "sales.zip" is renamed to "sales.sydj", the path cleaned above.
                File.Move(zipFilePath, sydjPath);                
                return true;
            }
            catch
            {
            }
            return false;
        }
        /// <summary>
        /// Adds every file under directoryInfo with an entry name relative to the top folder,
        /// recursing into subfolders and queueing each packed path for deletion.
        /// </summary>
        public static void AddFilesToArchive(DirectoryInfo directoryInfo, ZipArchive zipArchive, string zipFilePath, string parentFolderName = "")
        {
            foreach (var fileInfo in directoryInfo.GetFiles())
            {
                // The zip being written lives in the same folder and is held open, so it is
                // skipped.
                if(fileInfo.FullName != zipFilePath)
                {
                    // A file a.png inside images/icons gives the entry "images/icons/a.png";
                    // top-level files keep their bare names.
                    string entryName = (string.IsNullOrWhiteSpace(parentFolderName) ? string.Empty : parentFolderName + @"/") + fileInfo.Name;
                    zipArchive.CreateEntryFromFile(fileInfo.FullName, entryName, CompressionLevel.Fastest);
                    DeleteFiles.Add(fileInfo.FullName);
                }
            }
            foreach (var subDirectoryInfo in directoryInfo.GetDirectories())
            {
                var innerParentFolderName = (string.IsNullOrWhiteSpace(parentFolderName) ? string.Empty : parentFolderName + @"/") + subDirectoryInfo.Name;
                AddFilesToArchive(subDirectoryInfo, zipArchive, zipFilePath, innerParentFolderName);
                // Added after the recursive call, so the folder follows its files in DeleteFiles.
                DeleteFiles.Add(subDirectoryInfo.FullName);
            }
        }
    }
}
