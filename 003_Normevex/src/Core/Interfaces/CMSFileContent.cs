/*
 * Wraps a file's names and its content in a memory stream that is loaded from disk on first read.
 */
namespace Normevex.Core.Interfaces
{
    using System;
    using System.IO;

    public class CMSFileContent : IDisposable
    {
        public CMSFileContent()
        {
        }

        public string AbsoluteFileName { get; set; }

        public string RelativeFileName { get; set; }

        protected MemoryStream fileContent;

        public MemoryStream FileContent
        {
            get
            {
                if (this.fileContent == null)
                {
                    this.fileContent = new MemoryStream();
                }

                // Content is loaded only while the stream is empty, so an empty file is read again
                // on each access; a missing file is logged and leaves the stream empty.
                if (this.fileContent.Length == 0 && !string.IsNullOrEmpty(this.AbsoluteFileName))
                {
                    if (File.Exists(this.AbsoluteFileName))
                    {
                        // Locking on the interned lower-case path makes instances that name the
                        // same file, in any letter case, read it one at a time.
                        lock (string.Intern(this.AbsoluteFileName.ToLower()))
                        {
                            using (var fileStream = File.OpenRead(this.AbsoluteFileName))
                            {
                                fileStream.CopyTo(this.fileContent);
                            }
                        }
                    }
                    else
                    {
                        Log.AtError("File does not exist: " + this.AbsoluteFileName);
                    }
                }

                // The position is reset so each caller reads from the start.
                this.fileContent.Position = 0;
                return this.fileContent;
            }
            set
            {
                this.fileContent = value;
            }
        }

        public void Dispose()
        {
            this.fileContent = null;
        }
    }
}
