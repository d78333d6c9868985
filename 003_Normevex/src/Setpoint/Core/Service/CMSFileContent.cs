using Normevex.Core;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces.Services;
using System;
using System.IO;
using System.IO.Compression;
using Object = Normevex.Core.Model.Object;

namespace Setpoint.Core.Service
{
    public sealed class CMSFileContent : IDisposable
    {
        public string AbsoluteFileName { get; set; }
        public string RelativeFileName { get; set; }
        private MemoryStream fileContent;

        /// <summary>
        /// Loads the file on first read when the buffer is empty and a path is set; the position is
        /// always reset to zero before returning.
        /// </summary>
        public MemoryStream FileContent
        {
            get
            {
                if (fileContent == null)
                {
                    fileContent = new MemoryStream();
                }

                if (fileContent.Length == 0 && !string.IsNullOrEmpty(AbsoluteFileName))
                {
                    // Locks on the interned lower-case path so readers of the same file in this
                    // process load it one at a time, whatever the path's casing.
                    lock (string.Intern(AbsoluteFileName.ToLower()))
                    {
                        if (File.Exists(AbsoluteFileName))
                        {
                            using (var fileStream = File.OpenRead(AbsoluteFileName))
                            {
                                fileStream.CopyTo(fileContent);
                            }
                        }
                        else
                        {
                            Log.AtError("File does not exist: " + AbsoluteFileName, "", "");
                        }
                    }
                }

                fileContent.Position = 0;

                return fileContent;
            }
            set
            {
                fileContent = value;
            }
        }

        /// <summary>
        /// Only drops the reference; the stream itself is not disposed here.
        /// </summary>
        public void Dispose() { fileContent = null; }
    }
}
