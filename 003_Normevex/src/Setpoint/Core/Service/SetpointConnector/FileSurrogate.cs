/*
 * Implements IFile by forwarding to System.IO, so code such as ConfigurationProvider can reach
 * files through an interface. Most members are direct calls; Remove adds error handling,
 * ReadAllLines adds file sharing and WriteAllText adds folder creation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Setpoint.Core.Service.SetpointConnector
{
    public class FileSurrogate : IFile
    {
        public bool Exists(string pathToFile)
        {
            return File.Exists(pathToFile);
        }

        public bool Remove(string pathToFile)
        {
            // Any exception from Delete becomes false. File.Delete does not treat a missing file
            // as an error, so this returns true for a missing file.
            try
            {
                File.Delete(pathToFile);
                return true;
            }
            catch
            { 
                return false;
            }
        }

        public string ReadAllText(string pathToFile)
        {
            return File.ReadAllText(pathToFile);
        }

        public string[] ReadAllLines(string pathToFile)
        {
            List<string> listOfLines = new List<string>();

            // Sharing ReadWrite and Delete lets the file be read while another process has it open
            // for writing or deletion; the reader detects the encoding from a byte order mark.
            using (var fileStream = File.Open(pathToFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                using (var stream = new StreamReader(fileStream, true))
                {
                    var line = stream.ReadLine();
                    while (line != null)
                    {
                        listOfLines.Add(line);
                        line = stream.ReadLine();
                    }
                }
            }

            return listOfLines.ToArray();
        }

        public void WriteAllText(string pathToFile, string content)
        {
            // GetDirectoryName returns null for a root path, which is rejected here. A bare file
            // name gives an empty folder, so no folder is created and the file is written relative
            // to the current directory.
            var containingFolder = Path.GetDirectoryName(pathToFile) 
                ?? throw new ArgumentException("Could not extract directory name from path", nameof(pathToFile));
            if (containingFolder.Length > 0 && !FolderExists(containingFolder))
            {
                // CreateDirectory also creates any missing parent folders.
                CreateDirectory(containingFolder);
            }

            File.WriteAllText(pathToFile, content);
        }

        public bool FolderExists(string pathToFolder)
        {
            return Directory.Exists(pathToFolder);
        }

        public void CreateDirectory(string pathToFolder)
        {
            Directory.CreateDirectory(pathToFolder);
        }

        public string PathCombine(params string[] input)
        {
            return Path.Combine(input);
        }

        public X509Certificate2 LoadCertificateFromPath(string path)
        {
            return new X509Certificate2(path);
        }
    }
}
