/*
 * Reads and writes settings files as whole strings in one root folder, creating the folder on the
 * first load or save.
 */
using System;
using System.IO;

namespace Mindscape.Elrolix.Agent.Common.Providers;

public class SettingsFileStore : ISettingsFileStore
{
    private readonly string _rootLocation;

    public SettingsFileStore(string rootLocation)
    {
        _rootLocation = rootLocation;
    }

    public bool FileExists(string fileName)
    {
        // Unlike load and save, this checks the combined path directly and does not create the
        // root folder.
        return File.Exists(Path.Combine(_rootLocation, fileName));
    }

    public string LoadFile(string fileName)
    {
        var storeFolder = GetStoreFolder();
        // GetFiles treats the name as a search pattern, and load goes ahead only on exactly one
        // match. A missing file, or a pattern matching several files, returns null.
        var files = storeFolder.GetFiles(fileName);
        if (files.Length == 1)
        {
            using (var fileStream = files[0].OpenRead())
            using (var streamReader = new StreamReader(fileStream))
            {
                var fileContent = streamReader.ReadToEnd();
                return fileContent;
            }
        }

        return null;
    }

    public void SaveFile(string fileName, string fileContent)
    {
        var storeFolder = GetStoreFolder();
        var files = storeFolder.GetFiles(fileName);
        FileInfo settingsFile = null;
        if (files.Length == 1)
        {
            settingsFile = files[0];
        }
        else if (files.Length == 0)
        {
            // With no match, a new file is made under the root. Several matches leave settingsFile
            // null and nothing is written.
            settingsFile = new FileInfo(Path.Combine(storeFolder.FullName, fileName));
        }

        if (settingsFile != null)
        {
            try
            {
                File.WriteAllText(settingsFile.FullName, fileContent);
            }
            catch (Exception e)
            {
                // Write failures go to the console and are not rethrown to the caller.
                Console.WriteLine(e.Message);
            }
        }
    }

    private DirectoryInfo GetStoreFolder()
    {
        var rootFolder = new DirectoryInfo(_rootLocation);

        if (!rootFolder.Exists)
        {
            rootFolder.Create();
        }

        return rootFolder;
    }
}
