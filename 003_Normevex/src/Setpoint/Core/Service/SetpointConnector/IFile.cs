using System.Security.Cryptography.X509Certificates;

namespace Setpoint.Core.Service.SetpointConnector
{
    /// <summary>
    /// File access, so it can be replaced in tests.
    /// </summary>
    public interface IFile
    {
        bool Exists(string pathToFile);

        bool Remove(string pathToFile);

        string ReadAllText(string pathToFile);

        string[] ReadAllLines(string pathToFile);

        void WriteAllText(string pathToFile, string content);

        bool FolderExists(string pathToFolder);

        void CreateDirectory(string pathToFolder);

        string PathCombine(params string[] input);

        X509Certificate2 LoadCertificateFromPath(string path);
    }
}
